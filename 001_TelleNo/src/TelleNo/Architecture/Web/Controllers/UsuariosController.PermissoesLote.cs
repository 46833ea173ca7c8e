/*
 * Builds the batch-permissions page for the current user. Company, module, password and login are
 * gathered from the argument, the query string, the posted form and the session. Processing stops
 * at the exit action when no login is found, the session's adm flag is wrong or the token date has
 * passed. It stops with a licence message when validacao() returns "-2". Otherwise it fills
 * ViewBag with config.ini display settings and a company dropdown, picks one company, and loads
 * that company's users plus its modules and groups from the sqlite aplicativos table. The session
 * key "lempresa" carries the chosen company between requests and is rewritten whenever a company
 * is chosen here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{

    public partial class UsuariosController : BaseController
    {

        public IActionResult PermissoesLote(string lempresa)
        {
            string modulo = string.Empty;
            string conn = "";
            string login;
            string senha = "";

            criacampos();

            // A null argument is treated as empty here. A non-empty company
            // clears the cached "dtdados" and is saved as this login's last company in config.ini.
            lempresa = lempresa ?? string.Empty;
            if (!string.IsNullOrEmpty(lempresa))
            {
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", lempresa);
                cwrite(mpathr() + @"/config.ini", ContextManager.GetValue("login") + "_ultempresa", lempresa, "");
            }

            // Starts empty. The placeholder is inserted at index 0 later and companies are
            // appended after it, so the placeholder always stays first.
            List<SelectListItem> vL = [.. new SelectList("")];
            // primav and tipomodulo are reset to empty in the session on every load of this page.
            ContextManager.SetValue("primav", "");

            ContextManager.SetValue("tipomodulo", "");

            string ll = cread(mpathr() + @"//config.ini", "loadingtransp", "", 0).Trim();
            // This is divided as a fraction, so "75" gives 0.75 and "150" gives 1.5. A value that
            // is not a number makes int.Parse throw.
            if (ll != "") ViewBag.transp = int.Parse(ll) / 100.0;

            ll = cread(mpathr() + @"//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = ll;

            ll = cread(mpathr() + @"//config.ini", "cardcolor", "", 0).Trim();
            if (ll != "")
            {
                // Parse the hex value
                var converter = new System.Drawing.ColorConverter();
                // Accepts colour names or hex text such as "#FF8000", which gives R=255, G=128,
                // B=0; text it cannot read makes the converter throw.
                var parsedColor = converter.ConvertFromString(ll);

                if (parsedColor != null)
                {
                    // Convert to System.Drawing.Color
                    var color = (System.Drawing.Color)parsedColor;

                    // Assign color to ViewBag
                    ViewBag.r = color.R;
                    ViewBag.g = color.G;
                    // Blue is stored as "bx", not "b", so the view has to read that key.
                    ViewBag.bx = color.B;

                }
            }

            // Default visibility flags; the admin checks further down only ever switch some of
            // these off.
            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;

            // The estatistica.mdb path under mpathr() is appended straight onto the end of the
            // configured text, so that entry has to end where a file path belongs.
            conn = cread(mpathr() + @"//config.ini", "conexao32e", "conexao64e", 0);
            conn += mpathr() + @"//estatistica.mdb";

            if ((Request.Scheme + "://" + Request.Host).IndexOf("62102") + 1 > 0)
            {

                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";

            }

            //pega o que tem na querystring
            modulo = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();

            // Form fields only fill values the query string left empty: module tries "modulo" then
            // "hmodulo", and the password falls back to the session when the form has none.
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
                if (senha.Trim() == "") senha = Request.Form["senha"].ToString();
                if (senha.Trim() == "") senha = ContextManager.GetValue("senha") ?? string.Empty;
                if (login.Trim() == "") login = Request.Form["login"].ToString();
            }

            // A blank company falls back to the last one saved in the session; a given one is
            // written back to it.
            if (lempresa == null || lempresa.Trim() == "")
            {
                lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            }
            else
            {
                ContextManager.SetValue("lempresa", lempresa);
            }

            if (modulo == "")
            {
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }

            // Login is resolved from the query string first, then the form, then the session; with
            // none at all the user is sent to the exit action.
            if (login.Trim() == "") login = ContextManager.GetValue("login") ?? string.Empty;
            if (string.IsNullOrEmpty(login))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }
            // On an invalid licence the view is returned before any dropdowns or user table are
            // filled.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View();
            }
            // Users other than adm or master, and sessions without multi, lose the settings,
            // companies and profiles menus. Editing users is further disabled unless adm is
            // "usuario" or "sim".
            if (Session("login") != "adm" && Session("login") != "master" && Session("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
                ViewBag.mperfis = false;
                if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master" && Session("adm") != "usuario" && Session("adm") != "sim")
                {
                    ViewBag.usuarioEnabled = false;
                     
                }
                if (Session("criador") != "sim" && Session("adm") != "sim")
                {
                    ViewBag.gerVisible = false;
                }
            }

            if (Request.Query["token"].ToString() != "")
            {
                string ldata = Request.Query["token"].ToString();
                // The token is decrypted to a date string; DateTime.Parse throws if the result is
                // not a date.
                string datasaida = decifrar(ldata, false, false, "");

                // The comparison is strict, so a token whose date is today is still accepted and
                // only the following day redirects.
                if (System.DateTime.Today > System.DateTime.Parse(datasaida))
                {
                    return RedirectToAction("modulos_sair", "modulos_sair");
                }
            }

            vL.Insert(0, new SelectListItem
            {
                Value = "Selecione uma empresa",
                Text = "Selecione uma empresa"
            });

            // A leading "./" becomes "~/" so the stored logo path is app-relative; when no such
            // file exists the default user image is shown instead.
            string imgLogo = readu("logo", login).Replace("./", "~/");
            //imagem login
            if (ArquivoDoSiteExiste(imgLogo))
            {
                ViewBag.imgUsuarioImageUrl = imgLogo;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;

            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;

            }

            var mpathr1 = mpath("");
            string nome = readu("amigavel", login);
            ViewBag.lblusuarioToolTip = nome;

            // Names over 15 characters are cut for the label: a 20-character name becomes its
            // first 15 characters plus "...", while the tooltip keeps the full name.
            if (Strings.Len(nome) > 15)
            {
                nome = Strings.Mid(nome, 1, 15) + "...";
            }
            ViewBag.lblusuarioText = nome;
            if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }
            // The session adm flag must be "sim" or "usuario"; any other value is treated as a
            // lost session and ends at the exit action.
            if (ContextManager.GetValue("adm") != "sim" && ContextManager.GetValue("adm") != "usuario")
            {

                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair", "modulos_sair");

            }

            string emps = reademps();

            // A user without the empresas, multi, adm or master rights who already has a session
            // company sees only that one company in the list.
            if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master")
            {
                emps = ContextManager.GetValue("lempresa") ?? string.Empty;
            }

            // Split on commas gives blank entries for ",," or a trailing comma; they are skipped
            // in the loop. Sorting happens before trimming.
            string[] eempresas = emps.Split(",");

            Array.Sort(eempresas);

            for (int i = 0; i < eempresas.Length; i++)
            {
                if (eempresas[i].Trim() != "")
                {
                    vL.Insert(vL.Count, new SelectListItem
                    {
                        Value = "" + eempresas[i].Trim() + "",
                        Text = "" + eempresas[i].Trim() + ""
                    });
                }
            }

            // A chosen company locks the dropdown for restricted users. With none chosen, the
            // first real company becomes the selection.
            if (lempresa != "" && ContextManager.GetValue("empresas") != "sim")
            {
                if (ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "master")
                {
                    ViewBag.ddlNomeEmpresaEnabled = false;

                }
            }
            else if (vL.Count > 0 && lempresa != "Selecione uma empresa" && lempresa == "")
            {
                // The first real company after the placeholder is picked, and lempresa and the
                // session both receive it.
                var primeiro = vL?.FirstOrDefault(x => x.Value != "Selecione uma empresa");
                if (primeiro != null) primeiro.Selected = true;
                lempresa = primeiro?.Value ?? "";
                ContextManager.SetValue("lempresa", lempresa);
            }

            // Marks the list item matching the company; if that company is not among the listed
            // ones, nothing is selected.
            if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
            {
                var selecionado = vL?.Where(x => x.Value == lempresa).FirstOrDefault();
                if (selecionado != null) selecionado.Selected = true;
            }

            // The user table is loaded for whichever company was resolved above, which may be
            // empty when the list had no companies.
            ViewBag.TableData = ListaUser(lempresa, login, false);
            ViewBag.editaru = "";
            ViewBag.excluiru = "";
            ViewBag.btnExcluircliVisible = true;
            ViewBag.btnExcluiradmVisible = true;

            // The leditaru and lexcluiru values are read encrypted for this login, and only a
            // decrypted "true" sets the matching "nao" flag. Blocking deletion also hides both
            // delete buttons.
            if (decifrar(Strings.Trim(readu("leditaru", login)), false, false, "") == "true")
            {
                ViewBag.editaru = "nao";
            }
            if (decifrar(Strings.Trim(readu("lexcluiru", login)), false, false, "") == "true")
            {
                ViewBag.excluiru = "nao";
                ViewBag.btnExcluircliVisible = false;
                ViewBag.btnExcluiradmVisible = false;
            }
                            
            ViewBag.ddlNomeEmpresa = vL;

            List<SelectListItem> itens = new List<SelectListItem>();

            // The empty first item keeps the module list from preselecting any real module.
            itens.Add(new SelectListItem { Text = "", Value = "" });

            // Single quotes in the company name are doubled before it is placed in the SQL text,
            // so "O'Brien" becomes 'O''Brien'.
            string sql = "Select modulo from aplicativos where empresa='" + (lempresa ?? "").Replace("'", "''") + "' order by modulo";
            DataTable dtapl = ExecutaSQLDataTable(sql, fconexaoap(), "sqlite");
            if (dtapl != null && dtapl.Rows.Count > 0)
            {
                for (int i = 0; i <= dtapl.Rows.Count - 1; i++)
                {
                    string moduloApl = snull(dtapl.Rows[i]["modulo"], "");
                    if (!string.IsNullOrWhiteSpace(moduloApl))
                    {
                        itens.Add(new SelectListItem { Text = Strings.Trim(moduloApl), Value = Strings.Trim(moduloApl) });
                    }
                }
            }

            ViewBag.modulos_autl = itens;


            List<SelectListItem> lstgrupo = new List<SelectListItem>();

            // Grouping returns one row per distinct lstgrupo value; blank values are skipped in
            // the loop.
            string sql2 = "Select lstgrupo from aplicativos where empresa='" + (lempresa ?? "").Replace("'", "''") + "' group by lstgrupo order by lstgrupo";
            DataTable dtgrupo = ExecutaSQLDataTable(sql2, fconexaoap(), "sqlite");
            if (dtgrupo != null && dtgrupo.Rows.Count > 0)
            {
                for (int i = 0; i <= dtgrupo.Rows.Count - 1; i++)
                {
                    string lstgrupo_var = snull(dtgrupo.Rows[i]["lstgrupo"], "");
                    if (!string.IsNullOrWhiteSpace(lstgrupo_var))
                    {
                        lstgrupo.Add(new SelectListItem { Value = lstgrupo_var, Text = lstgrupo_var });
                    }
                }
            }

            // When the company has no named groups, "Geral" is offered so the list is never empty.
            if (lstgrupo.Count == 0)
            {
                lstgrupo.Add(new SelectListItem { Value = "Geral", Text = "Geral" });
            }

            ////Atribui na ViewBag
            ViewBag.lstgrupo_lote = new MultiSelectList(lstgrupo, "Value", "Text");
            // The same group list backs both multi-selects, and neither starts with any value
            // selected.
            ViewBag.lstgrupo = new MultiSelectList(lstgrupo, "Value", "Text");

            return View();
        }
    }

}
