/*
 * Serves the project-admin page and the endpoints that create new projects for the current
 * company. The GET action Aplicativos merges company, module, password and login from the query
 * string, the form and ContextManager, in that order of precedence. It writes the chosen company
 * back to ContextManager, fills the company dropdown, and sets the ViewBag flags that show or hide
 * the creation options. The POST actions check the name, the user's creation block and project
 * limit, then insert a row into the aplicativos table and add one to the user's ulimpro counter.
 * They then create folders under TXTs and <company>/intranet, with a DashboardWeb folder holding
 * dashboard XML files that are generated, copied from the company default or copied from a
 * template. ListarTemplates and Carrosel read wwwroot/Templates_MyBI, and the creation actions
 * read "lempresa" and "login" from ContextManager, which the GET action writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using static TelleNo.Architecture.Web.Controllers.BaseController;
using static TelleNo.Architecture.Web.Controllers.AplicativosController;



namespace TelleNo.Architecture.Web.Controllers
{
    public class AplicativosController : BaseController
    {
        /// <summary>
        /// The parameter lempresa is bound separately from Request.Query["lempresa"] and has its
        /// own role. When it is non-empty it is treated as an explicit company switch: the data
        /// connection is reset and the login's last company is saved. The query value, by contrast,
        /// only feeds vempresa.
        /// </summary>
        [HttpGet("Aplicativos")]
        public IActionResult Aplicativos(string lempresa)
        {
            string modulo = string.Empty;
            string icone = "SystemImages/favicon.ico";
            string lpath = "";
            string vlogin;
            string lsenha = "";
            string vempresa = "";
            // A string is an IEnumerable of chars, so SelectList("") has no items and combinados
            // starts empty; the placeholder and the companies are added further down.
            List<SelectListItem> combinados = new SelectList("").ToList();

            // primav and tipomodulo are cleared on every load of the page, so nothing carried over
            // from a previously opened module stays in the context.
            ContextManager.SetValue("primav", "");
            ContextManager.SetValue("tipomodulo", "");

            // loadingtransp is a whole-number percentage turned into a 0–1 fraction, e.g. "80"
            // becomes 0.8. A non-integer value makes int.Parse throw, and because this runs before
            // the try block, the exception leaves the action.
            var ltransp = cread(mpathr() + "/\\config.ini", "loadingtransp", "").Trim();
            if (ltransp != "")
            {
                ViewBag.transp = int.Parse(ltransp) / 100.0;
            }

            // The label text defaults to "BI Web" when the biweb key is absent; tema only reaches
            // the ViewBag when it is set.
            ltransp = cread(mpathr() + "/config.ini", "biweb", "BI Web").Trim();
            ViewBag.LabelmText = ltransp;

            ltransp = cread(mpathr() + "/config.ini", "tema", "").Trim();
            if (ltransp != "")
            {
                ViewBag.tema = ltransp;
            }

            ltransp = cread(mpathr() + "/config.ini", "cardcolor", "").Trim();
            if (ltransp != "")
            {
                // ColorConverter accepts named or hex colours; for "#FF8000" the view gets r=255,
                // g=128 and bx=0. The blue channel is stored as bx, not b.
                ColorConverter converter = new ColorConverter();

                object color = converter.ConvertFromString(ltransp);
                if (color != null)
                {
                    // Assumindo que a conversão foi bem-sucedida e é do tipo System.Drawing.Color
                    Color cor = (Color)color;
                    ViewBag.r = cor.R;
                    ViewBag.g = cor.G;
                    ViewBag.bx = cor.B;
                }
            }

            lpath = cread(mpathr() + "/config.ini", "conexao32e", "conexao64e");
            lpath = lpath + mpathr() + "/estatistica.mdb";

            try
            {
                // Query values are read first. Request.Query[key].ToString() returns "" for a
                // missing key, so these four strings start non-null.
                vempresa = Request.Query["lempresa"].ToString();
                modulo = Request.Query["modulo"].ToString();
                lsenha = Request.Query["senha"].ToString();
                vlogin = Request.Query["login"].ToString();




                // Form fields only fill values the query left empty, so the query wins. Company
                // and module fall back to the hidden fields hlempresa and hmodulo, the password
                // falls back to the "senha" context value, and the login has no second form
                // fallback.
                if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
                {
                    if (vempresa.Trim() == "")
                    {
                        vempresa = Request.Form["lempresa"].ToString();
                        if (vempresa.Trim() == "")
                        {
                            vempresa = Request.Form["hlempresa"].ToString();
                        }
                    }

                    // Unlike the other fields, modulo is compared without Trim, so a
                    // whitespace-only module from the query is kept and is not replaced by the
                    // form value.
                    if (modulo == "")
                    {
                        string mtemp = Request.Form["modulo"].ToString();
                        modulo = mtemp;
                        if (mtemp.Trim() == "")
                        {
                            mtemp = Request.Form["hmodulo"].ToString();
                            modulo = mtemp;
                        }


                    }

                    if (lsenha.Trim() == "")
                    {
                        string m = Request.Form["senha"].ToString();
                        lsenha = m;
                        if (m.Trim() == "")
                        {
                            object sessionValue = ContextManager.GetValue("senha");
                            lsenha = sessionValue?.ToString() ?? "";
                        }
                    }
                    if (vlogin.Trim() == "")
                    {
                        string temp = Request.Form["login"].ToString();
                        vlogin = temp;

                    }
                }

                // There are three outcomes. An empty company is taken from the context. A user who
                // is not empresas=sim, adm, master or multi, and whose context already holds a
                // different company, is forced back to that company, and the lempresa parameter is
                // overwritten too. Any other case stores the requested company. Example: login
                // "joao" with context company "Alfa" asking for "Beta" ends with both vempresa and
                // lempresa set to "Alfa".
                if (vempresa.Trim() == "")
                {
                    vempresa = ContextManager.GetValue("lempresa")?.ToString() ?? "";
                }
                else if (ContextManager.GetValue("empresas") != "sim"
                    && ContextManager.GetValue("login") != "adm"
                    && ContextManager.GetValue("multi") != "true"
                    && ContextManager.GetValue("login") != "master"
                    && (ContextManager.GetValue("lempresa") ?? "") != ""
                    && vempresa != ContextManager.GetValue("lempresa"))
                {
                    vempresa = ContextManager.GetValue("lempresa");
                    lempresa = vempresa;
                }
                else
                {
                    ContextManager.SetValue("lempresa", vempresa);
                }

                // mlog and elog are copied from config.ini into the context on every page load.
                ContextManager.SetValue("mlog", cread(mpathr() + "/\\config.ini", "mlog", "").Trim());
                ContextManager.SetValue("elog", cread(mpathr() + "/\\config.ini", "elog", "").Trim());

                // The module and the login fall back to the context when neither the query nor the
                // form supplied them.
                if (modulo == "")
                {
                    modulo = ContextManager.GetValue("modulo")?.ToString() ?? "";
                }

                if (vlogin.Trim() == "")
                {
                    vlogin = ContextManager.GetValue("login")?.ToString() ?? "";
                }

                // If the login is still empty after the query, form and context fallbacks, the
                // user is sent to modulos_sair and the page is not built.
                if (string.IsNullOrEmpty(vlogin)) { return RedirectToAction("modulos_sair", "modulos_sair"); }

                icone = cread($"{mpathr()}\\config.ini", "icon_abas", "SystemImages/favicon.ico").Trim();


                // The config key is "<login>_ultempresa", built from the context login, not from
                // vlogin. It is the same key read back further down to preselect the company.
                if (!string.IsNullOrEmpty(lempresa))
                {
                    ContextManager.SetValue("dtdados", null); //Atualizar a conxeção com banco dados a cada troca de empresa
                    cwrite($"{mpathr()}/config.ini", ContextManager.GetValue("login") + "_ultempresa", lempresa, "");
                    vempresa = lempresa;
                }

                // The placeholder is inserted at index 0, so combinados holds one item before the
                // companies are added. Later, a count of 2 means exactly one real company.
                combinados.Insert(0, new SelectListItem() { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });

                string lpaths = mpath("");

                // Leading "./" in the stored logo path becomes "~/" before the existence check. If
                // the file is absent, the default UsuarioLogado.png is shown; both cases use
                // 45×45.
                string imagePath = readu("logo", vlogin).Replace("./", "~/");
                if (ArquivoDoSiteExiste(imagePath))
                {
                    ViewBag.imgUsuarioImageUrl = imagePath;
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }
                else
                {
                    ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }

                // The tooltip receives the full value returned by decifrar for the "amigavel"
                // field.
                string nomeamigavel = decifrar(readu("amigavel", vlogin));
                ViewBag.Lblusuariotooltip = nomeamigavel;
                if (nomeamigavel.Length > 15) nomeamigavel = nomeamigavel.Substring(0, 15) + "...";

                // Strings.Trim turns a null ViewBag value into "", so an unset label falls back to
                // the context login.
                if (string.IsNullOrEmpty(Strings.Trim(ViewBag.lblusuarioText)))
                {
                    ViewBag.lblusuarioText = ContextManager.GetValue("login");
                }


                // reademps gives a comma-separated company list. For restricted users it is
                // replaced by just the context company, so the dropdown offers only that one.
                string listaempresas = reademps();
                // Verifica se o login é diferente de "adm" e "master"
                bool shouldRestrictVisibility =
                    ContextManager.GetValue("lempresa") != "" &&
                    ContextManager.GetValue("empresas") != "sim"
                    && ContextManager.GetValue("login") != "adm"
                    && ContextManager.GetValue("multi") != "true"
                    && ContextManager.GetValue("login") != "master";

                if (shouldRestrictVisibility)
                {
                    // Limita a listaempresas à empresa atual
                    listaempresas = ContextManager.GetValue("lempresa") ?? string.Empty;
                }

                // vempresa is read again here because the branches above may have changed the
                // context company.
                vempresa = ContextManager.GetValue("lempresa") ?? "";


                // Array.Sort uses the default string comparer. Blank entries, such as one left by
                // a trailing comma, are dropped in the loop, so "Zeta,Alfa," gives the items Alfa
                // and Zeta after the placeholder.
                var empmatriz = listaempresas.Split(',');

                // Ordena o array em ordem alfabética
                Array.Sort(empmatriz);

                foreach (var item in empmatriz)
                {
                    if (item.Trim() != "")
                    {
                        combinados.Add(new SelectListItem() { Value = item.Trim(), Text = item.Trim() });
                    }
                }


                // Reads the key written when the company was switched. An empty result means no
                // last company is remembered for this login.
                string ult = cread($"{mpathr()}//config.ini", Session("login") + "_ultempresa", ""); //Pegar a última empresa acessada

                // With no remembered company and exactly one real company (placeholder plus one),
                // that company is taken from the context so it can be preselected.
                if (string.IsNullOrEmpty(ult) && combinados.Count == 2)
                {
                    ult= ContextManager.GetValue("lempresa") ?? string.Empty;
                }


                ViewBag.ddlNomeEmpresa = new SelectList(combinados, "Value", "Text");


                // When a last company is known, an explicitly requested different company gives
                // way to the context company. The result becomes lempresa and is stored in the
                // context. ult is then cleared, so SelecionarEmpresaNoDropdown falls back to
                // lempresa.
                if (ult != "")
                {
                    if (lempresa != ult && lempresa != "")
                    {
                        ult = ContextManager.GetValue("lempresa") ?? string.Empty;
                    }


                    lempresa = ult;

                    var list = ViewBag.ddlNomeEmpresa as SelectList;
                    var selectedItem = list?.Where<SelectListItem>(x => x.Value == lempresa).FirstOrDefault();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }
                    ViewBag.ddlNomeEmpresa = list;
                    ContextManager.SetValue("lempresa", ult);
                    ult = "";

                }
                else if (lempresa != null && lempresa != "" && lempresa != "Selecione uma empresa")
                {
                    var list2 = ViewBag.ddlNomeEmpresa as SelectList;
                    // First throws when no item matches the requested company; that exception
                    // lands in the catch below and is reported as an error.
                    var selectedItem = list2?.Where<SelectListItem>(x => x.Value == lempresa).First();
                    if (selectedItem != null)
                    {
                        selectedItem.Selected = true;
                    }

                    ViewBag.ddlNomeEmpresa = list2;
                }

                // canViewEmpresa is true for the same users who are exempt from the restriction
                // checks above: empresas=sim, adm, master or multi.
                bool canViewEmpresa =
                    ContextManager.GetValue("empresas") == "sim" ||
                    ContextManager.GetValue("login") == "adm" ||
                    ContextManager.GetValue("multi") == "true" || // multi pode ser true
                    ContextManager.GetValue("login") == "master";

                // Restricted users with a company set get a disabled dropdown. Otherwise, when no
                // company is chosen, the first list item is selected. That item is the
                // placeholder, so lempresa and the context become "Selecione uma empresa", a value
                // the creation endpoints reject.
                if (lempresa != "" && !canViewEmpresa)
                {
                    ViewBag.ddlNomeEmpresaEnabled = false; // Desabilita o DropDownList
                }
                else if (combinados.Count > 0)
                {
                    if (lempresa == "" || lempresa == "Selecione uma empresa")
                    {
                        var list = ViewBag.ddlNomeEmpresa as SelectList;
                        var selectedItem = list?.First();
                        if (selectedItem != null) { selectedItem.Selected = true; }
                        ViewBag.ddlNomeEmpresa = list;
                        lempresa = selectedItem?.Value ?? "";
                        ContextManager.SetValue("lempresa", lempresa);
                    }
                }

                // The final selection and context write happen in the helper, which gives ult
                // priority over lempresa.
                SelecionarEmpresaNoDropdown(lempresa, ult);
            }
            catch (Exception ex)
            {
                // On any exception the message is written through respwrite and the view is
                // returned before the menu and permission flags below are set.
                respwrite("Erro ao abrir: " + ex.Message, false);
                return View();
            }


            ContextManager.SetValue("novo", "novo");
            // lempresa is null only when the parameter was not bound at all; vempresa is used
            // then.
            ContextManager.SetValue("lempresa" ,lempresa ?? vempresa);

            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mempresasVisible = true;

            // isRestrictedUser is true for adm, master or multi. All other users have the
            // configuration and companies menus hidden; empresas=sim alone does not count here.
            bool isRestrictedUser =
                ContextManager.GetValue("login") == "adm" ||
                ContextManager.GetValue("login") == "master" ||
                ContextManager.GetValue("multi") == "true";

            if (!isRestrictedUser)
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
            }

            ViewBag.criarDashboardVisible = true;
            ViewBag.criarDashboardWebVisible = true;
            ViewBag.criarbiVisible = true;
            ViewBag.criarEdicaoTabelaVisible = true;
            ViewBag.criarLinkVisible = true;
            ViewBag.criarrelatorioVisible = true;

            // A decoded lprojetos value of "true" blocks all creation: an alert is shown and all
            // six creation options are hidden.
            ViewBag.lprojetos = decifrar(readu("lprojetos", ContextManager.GetValue("login") ?? "")).Trim();
            if (ViewBag.lprojetos == "true")
            {
                msg("Sem permissão de criação!", "alerta");
                OcultarTodosTipos();
            }
            else
            {
                // llimpro is the limit, passed through decifrar, and ulimpro is the count already
                // used, read as stored. Example: 10 and 7 show "Limite de novos projetos: 3",
                // while 10 and 10 show the limit as reached and hide the options.
                string llimpro = decifrar(readu("llimpro", ContextManager.GetValue("login") ?? "")).Trim();
                string ulimpro = readu("ulimpro", ContextManager.GetValue("login") ?? "").Trim();

                if (Information.IsNumeric(ulimpro) && Information.IsNumeric(llimpro))
                {
                    ViewBag.limiteuVisible = true;
                    if (int.Parse(ulimpro) >= int.Parse(llimpro))
                    {
                        ViewBag.limiteuText = "Limite de novos projetos atingido: " + llimpro.Trim();
                        OcultarTodosTipos();
                    }
                    else
                    {
                        ViewBag.limiteuText = "Limite de novos projetos: " + (int.Parse(llimpro)- int.Parse(ulimpro)).ToString(); // para pegar o limite que ele pode criar
                    }
                }
            }


            return View();
        }

        /// <summary>
        /// BloqueioCriacao returns a message when creation is blocked or the limit is reached, and
        /// null otherwise. Only on null does creation proceed, without the IA start-up.
        /// </summary>
        [HttpPost]
        public ActionResult fnovo([FromBody] NomeDashboardInput fnovo)
        {
            string bloqueio = BloqueioCriacao(ContextManager.GetValue("login") ?? string.Empty);
            if (bloqueio != null)
                return Json(new { sucesso = false, mensagem = bloqueio });
            return CriarProjeto(fnovo, false);
        }

        /// <summary>
        /// Only admins may use this endpoint: session adm "sim", or login adm or master. Anyone
        /// else gets HTTP 403 before any input is read.
        /// </summary>
        [HttpPost]
        public ActionResult CriarProjetoIA([FromBody] NomeDashboardInput input)
        {
            string login = Session("login");
            bool adm = Session("adm") == "sim"
                || login == "adm" || login == "master";
            if (string.IsNullOrWhiteSpace(login) || !adm)
            {
                return StatusCode(403);
            }

            // The company sent by the page must equal the session company. A mismatch, for example
            // after switching company elsewhere, returns 400 with a reload message.
            if (input == null || input.vempresa != Session("lempresa"))
            {
                return BadRequest(new { mensagem = "A empresa selecionada mudou. Recarregue o Admin." });
            }

            string nome = (input.Nome ?? "").Trim();
            // \A and \z anchor the whole string, which must be 1–80 ASCII letters, digits, "_" or
            // "-". "Painel_01" passes, while "Painel 01" and a name with accents fail.
            if (!System.Text.RegularExpressions.Regex.IsMatch(nome, @"\A[A-Za-z0-9_-]{1,80}\z"))
            {
                return BadRequest(new { mensagem = "Use até 80 letras, números, - ou _ no nome." });
            }

            // These are the same permission and limit rules as BloqueioCriacao, but they return
            // HTTP status codes. If either number does not parse, no limit is applied.
            string lpro = decifrar(readu("lprojetos", login));
            if (lpro.Trim() == "true")
            {
                return StatusCode(403, new { mensagem = "Sem permissão de criação de projetos." });
            }

            string llimpro = decifrar(readu("llimpro", login)).Trim();
            string ulimpro = readu("ulimpro", login).Trim();
            if (int.TryParse(llimpro, out int l) && int.TryParse(ulimpro, out int u) && u >= l)
            {
                return BadRequest(new { mensagem = "Limite de novos projetos atingido." });
            }

            string vempresa = Session("lempresa");
            // Looks for an existing folder under <root>/<company>/intranet with a case-insensitive
            // name match, so "Vendas" blocks "vendas" even before the database check.
            string candidato = Path.Combine(mpathr(), vempresa, "intranet");
            if (Directory.Exists(candidato)
                && Directory.EnumerateDirectories(candidato).Any(x => string.Equals(Path.GetFileName(x), nome, StringComparison.OrdinalIgnoreCase)))
            {
                return BadRequest(new { mensagem = "Já existe uma pasta de projeto com esse nome. Escolha outro nome." });
            }

            // The type is forced to Dashboard Web with no template, and the IA start-up path is
            // used: a blank dashboard plus a redirect URL.
            return CriarProjeto(new NomeDashboardInput
            {
                Nome = nome,
                tipoApp = "Dashboard Web",
                template = ""
            }, true);
        }

        /// <summary>
        /// Shared by fnovo and CriarProjetoIA. NomeProjeto takes precedence over Nome, and the type
        /// alias CentralContabil is stored as IndicadoresEmpresariais. The module, the type, a
        /// folder-safe name and the context company must all be present before the database is
        /// touched.
        /// </summary>
        private ActionResult CriarProjeto(NomeDashboardInput fnovo, bool iniciarIA)
        {
            string vmodulo = (fnovo.NomeProjeto ?? fnovo.Nome ?? "").Trim();
            string vtipo = (fnovo.tipoApp ?? "").Trim();
            if (string.Equals(vtipo, "CentralContabil", StringComparison.OrdinalIgnoreCase))
                vtipo = "IndicadoresEmpresariais";
            if (string.IsNullOrWhiteSpace(vmodulo))
            {
                return Json(new { sucesso = false, mensagem = "Módulo requerido!" });
            }
            if (string.IsNullOrWhiteSpace(vtipo))
            {
                return Json(new { sucesso = false, mensagem = "Tipo do aplicativo requerido!" });
            }
            if (!NomeDePasta(vmodulo))
            {
                return Json(new { sucesso = false, mensagem = "Nome do módulo inválido!" });
            }

            string template = fnovo.template ?? "";
            string iaType = fnovo.iaType ?? "";
            // "__ia__" is a marker, not a folder. Only real template names must pass NomeDePasta.
            if (!string.IsNullOrEmpty(template) && template != "__ia__" && !NomeDePasta(template))
            {
                return Json(new { sucesso = false, mensagem = "Template inválido!" });
            }
            string vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string vlogin = ContextManager.GetValue("login") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(vempresa))
            {
                return Json(new { sucesso = false, mensagem = "Empresa não identificada. Entre novamente no sistema." });
            }

            try
            {
                // The duplicate check and the insert share one SQLite transaction. Returning early
                // or throwing before Commit disposes the transaction uncommitted, and
                // SqliteTransaction rolls it back, so no aplicativos row remains.
                using var cn = new Microsoft.Data.Sqlite.SqliteConnection(fconexaoap());
                cn.Open();
                using var transacao = cn.BeginTransaction();

                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = transacao;
                    // upper() on both sides makes the duplicate check case-insensitive within the
                    // company.
                    cmd.CommandText = "SELECT COUNT(*) FROM aplicativos WHERE empresa=@empresa AND upper(modulo)=upper(@modulo)";
                    cmd.Parameters.AddWithValue("@empresa", vempresa);
                    cmd.Parameters.AddWithValue("@modulo", vmodulo);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        return Json(new { sucesso = false, mensagem = "Projeto já existente!" });
                    }
                }

                using (var cmd = cn.CreateCommand())
                {
                    cmd.Transaction = transacao;
                    cmd.CommandText = @"INSERT INTO aplicativos
                                           (empresa, modulo, tipomodulo, quandocriou, BorderRadius, BoxShadow)
                                       VALUES
                                           (@empresa,@modulo,@tipo,strftime('%Y-%m-%d %H:%M:%S','now','localtime'),@borderRadius,@boxShadow)";
                    cmd.Parameters.AddWithValue("@empresa", vempresa);
                    cmd.Parameters.AddWithValue("@modulo", vmodulo);
                    cmd.Parameters.AddWithValue("@tipo", vtipo);
                    // Dashboard Web projects get BorderRadius "0" and a CSS string that removes
                    // the shadow, border and outline; other types store empty strings.
                    bool dashboardWeb = string.Equals(vtipo, "Dashboard Web", StringComparison.OrdinalIgnoreCase);
                    cmd.Parameters.AddWithValue("@borderRadius", dashboardWeb ? "0" : string.Empty);
                    cmd.Parameters.AddWithValue("@boxShadow",
                        dashboardWeb ? "none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;" : string.Empty);
                    // Anything other than exactly one inserted row throws, reaches the catch and
                    // rolls back.
                    if (cmd.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("O cadastro central do aplicativo não foi confirmado.");
                }

                string vdir = "Intranet";
                // Folders and the dashboard file are created only when mpath("")/Intranet/<module>
                // is missing. The folders themselves are created under mpathr().
                if (!Directory.Exists(mpath("") + "/" + vdir + "/" + vmodulo))
                {
                    CreateDirectory1($"{mpathr()}/TXTs/" + vmodulo);
                    CreateDirectory1($"{mpathr()}/" + vempresa + "/intranet/" + vmodulo);

                    // Order of the dashboard source: a generated IA widget when iaType is set,
                    // then a blank DevExpress dashboard for IA start-up, then the company default
                    // when there is no template. With a template, nothing is written here and the
                    // template copy below supplies the content.
                    if (vtipo == "Dashboard Web")
                    {
                        string dashDir = $"{mpathr()}/{vempresa}/intranet/{vmodulo}/DashboardWeb";
                        CreateDirectory1(dashDir);

                        if (!string.IsNullOrEmpty(iaType))
                        {
                            GerarXmlDashboardIA(dashDir, vmodulo, iaType, "dashboard1.xml");
                        }
                        else if (iniciarIA)
                        {
                            var d = new DevExpress.DashboardCommon.Dashboard();
                            d.Title.Text = vmodulo;
                            // FileMode.CreateNew throws if dashboard1.xml already exists; the
                            // catch then reports the error and the insert is rolled back.
                            using (FileStream fs = new FileStream(Path.Combine(dashDir, "dashboard1.xml"), FileMode.CreateNew))
                            {
                                d.SaveToXml(fs);
                                AplicarFundoPadraoNovoDashboard(dashDir, "dashboard1");
                            }
                        }
                        else if (string.IsNullOrEmpty(template))
                        {
                            CriarOuCopiarDashboardXml(vempresa, vmodulo, dashDir);
                        }
                    }
                }

                // The template is copied whatever the type and whether or not the folder branch
                // above ran, but only for real template names.
                if (!string.IsNullOrEmpty(template) && template != "__ia__")
                    CopiarTemplate(template, vempresa, vmodulo);

                transacao.Commit();

                // The counter update runs after Commit, on the user database, and is outside the
                // transaction. Conversion.Val gives 0 for "" and 7 for "7", so the stored value
                // becomes 1 or 8.
                string ult = readu("ulimpro", vlogin).Trim();
                int novoUlimpro = (int)Math.Round(Conversion.Val(ult) + 1);
                rodascalar($"UPDATE usuarios SET ulimpro='{novoUlimpro}' WHERE usuario='{vlogin.Replace("'", "''")}'", fconexaou(), "sqlite");
                ContextManager.SetValue("modulo", vmodulo);
                if (iniciarIA)
                    ContextManager.SetValue("dashboardid", "");
                // The redirect opens dashboard1 in DefaultWeb with criarComIA=1 and the escaped
                // current context id; outside the IA path it is null.
                return Json(new
                {
                    sucesso = true,
                    empresa = vempresa,
                    modulo = vmodulo,
                    tipo = vtipo,
                    redirectUrl = iniciarIA
                        ? "/DefaultWeb?dashboard=dashboard1&criarComIA=1&ctx=" + Uri.EscapeDataString(ContextManager.GetCurrentCtx())
                        : null
                });
            }
            catch (Exception ex)
            {
                // The log entry carries the request TraceIdentifier with the company, module and
                // type, so it can be matched to the failed request.
                grava_log("Erro ao cadastrar aplicativo", $"request={HttpContext.TraceIdentifier}; empresa={vempresa}; modulo={vmodulo}; tipo={vtipo}; {ex}");
                return Json(new { sucesso = false, mensagem = "O aplicativo não foi criado. Nenhuma permissão foi alterada. Detalhe: " + ex.Message });
            }
        }

        /// <summary>
        /// Cria um dashboard.xml (ou outro nome de arquivo) com IA pré-configurada
        /// </summary>
        private void GerarXmlDashboardIA(string dashDir, string titulo, string customItemType, string nomeArquivo = "dashboard1.xml")
        {
            // SecurityElement.Escape replaces XML special characters in the title, so "A&B" is
            // written as "A&amp;B" in both Text and Name. WriteAllText replaces any existing file
            // with the same name.
            string filePath = Path.Combine(dashDir, nomeArquivo);
            string safeTitle = System.Security.SecurityElement.Escape(titulo);

            string xmlContent = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Dashboard CurrencyCulture=""pt-BR"">
  <Title Text=""{safeTitle}"" />
  <Items>
    <CustomItem ComponentName=""customItemDashboardItem1""
                Name=""{safeTitle}""
                CustomItemType=""{customItemType}"">
      <SliceTables>
        <SliceTable Name=""SliceTable1"" />
      </SliceTables>
    </CustomItem>
  </Items>
  <LayoutOptions>
    <Height Value=""600"" />
  </LayoutOptions>
  <LayoutTree>
    <LayoutGroup>
      <LayoutItem DashboardItem=""customItemDashboardItem1"" />
    </LayoutGroup>
  </LayoutTree>
  <CustomProperties>
    <osaude>false</osaude>
    <orecomendacao>false</orecomendacao>
    <oanomalias>false</oanomalias>
  </CustomProperties>
</Dashboard>";

            System.IO.File.WriteAllText(filePath, xmlContent, System.Text.Encoding.UTF8);
            AplicarFundoPadraoNovoDashboard(dashDir, Path.GetFileNameWithoutExtension(nomeArquivo));
        }

        /// <summary>
        /// Copies the company-level intranet/dashboard1.xml into the new DashboardWeb folder when
        /// it exists. Without overwrite, File.Copy throws if the target is already there. Otherwise
        /// a minimal Dashboard XML titled "Dashboard" is written. Either way the white background
        /// is then applied.
        /// </summary>
        private void CriarOuCopiarDashboardXml(string vempresa, string modulo, string dashDir)
        {
            string sourceDashboard = $"{mpathr()}/{vempresa}/intranet/dashboard1.xml";
            string targetDashboard = $"{dashDir}/dashboard1.xml";
            if (System.IO.File.Exists(sourceDashboard))
            {
                System.IO.File.Copy(sourceDashboard, targetDashboard);
            }
            else
            {
                using var sw = new System.IO.StreamWriter(targetDashboard, false, System.Text.Encoding.Default);
                sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                sw.WriteLine(@"<Dashboard CurrencyCulture=""pt-BR"">");
                sw.WriteLine(@"<Title Text=""Dashboard""/>");
                sw.WriteLine(@"</Dashboard>");
            }
            AplicarFundoPadraoNovoDashboard(dashDir, "dashboard1");
        }

        /// <summary>
        /// Grava o fundo branco padrão do novo dashboard no formatacao.ini do projeto.
        /// </summary>
        private void AplicarFundoPadraoNovoDashboard(string dashDir, string dashboardId)
        {
            // The parent of DashboardWeb is the project folder. formatacao.ini lives there and is
            // keyed by the dashboard id, so each dashboard file has its own background entry.
            string rootDir = Directory.GetParent(dashDir)?.FullName;
            if (string.IsNullOrWhiteSpace(rootDir))
                return;
            string iniPath = Path.Combine(rootDir, "formatacao.ini");
            wwrite(iniPath, dashboardId, "dashboard-color-background", "#FFFFFF", rootDir);
        }

        /// <summary>
        /// Copia template principal atualizado
        /// </summary>
        private void CopiarTemplate(string template, string vempresa, string modulo)
        {
            // The whole template folder is copied into the project folder, not into DashboardWeb.
            // Its Images subfolder is also copied into the shared wwwroot/images.
            string templateName = template;
            string templateSourceDir = $"{mpathr()}/wwwroot/Templates_MyBI/{templateName}";
            string dirContainer = $"{mpathr()}/{vempresa}/intranet/{modulo}";
            string sourceDir = templateSourceDir;
            string targetDir = dirContainer;

            if (Directory.Exists(sourceDir))
            {
                CopyDirectory(sourceDir, targetDir, 0);
            }

            if (Directory.Exists(sourceDir + "/Images"))
            {
                string imagesTarget = $"{mpathr()}/wwwroot/images";
                CopyDirectory(sourceDir + "/Images", imagesTarget, 0);
            }
        }

        /// <summary>
        /// Hides all six creation options together; used when creation is blocked or the project
        /// limit is reached.
        /// </summary>
        private void OcultarTodosTipos()
        {
            ViewBag.criarDashboardVisible = false;
            ViewBag.criarDashboardWebVisible = false;
            ViewBag.criarbiVisible = false;
            ViewBag.criarEdicaoTabelaVisible = false;
            ViewBag.criarLinkVisible = false;
            ViewBag.criarrelatorioVisible = false;
        }

        /// <summary>
        /// ult wins over lempresa; with ult "" and lempresa "Alfa", the target is "Alfa". An empty
        /// target or the placeholder skips the context write. The SelectList is rebuilt with the
        /// target as selectedValue, so the view marks it whatever the earlier Selected flags were.
        /// </summary>
        private void SelecionarEmpresaNoDropdown(string lempresa, string ult)
        {
            var list = ViewBag.ddlNomeEmpresa as SelectList;
            if (list == null) return;

            string alvo = ult != "" ? ult : lempresa;

            if (!string.IsNullOrEmpty(alvo) && alvo != "Selecione uma empresa")
            {
                var item = list.FirstOrDefault(x => x.Value == alvo);
                if (item != null) item.Selected = true;
                ContextManager.SetValue("lempresa", alvo);
            }

            ViewBag.ddlNomeEmpresa = new SelectList(list, "Value", "Text", alvo);
        }

        /// <summary>
        /// Cria vários projetos selecionados na tela de Admin / Novo.
        /// Cada card selecionado vira um projeto com um dashboard1.xml dentro da pasta DashboardWeb.
        /// </summary>
        [HttpPost("Aplicativos/criarSelecionados")]
        public IActionResult CriarSelecionados([FromBody] CriarSelecionadosInput input)
        {
            // Each selected item becomes its own project. The checks and the limit test run once,
            // before the loop. There is no transaction, so an error on a later item returns
            // failure while projects already created in earlier iterations stay in place.
            try
            {
                if (input == null)
                {
                    return Json(new { sucesso = false, mensagem = "Dados não recebidos." });
                }

                if (string.IsNullOrWhiteSpace(input.Nome))
                {
                    return Json(new { sucesso = false, mensagem = "Nome do projeto não informado." });
                }

                if (input.itens == null || input.itens.Count == 0)
                {
                    return Json(new { sucesso = false, mensagem = "Nenhum item selecionado." });
                }

                string baseNome = input.Nome.Trim();
                string vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                string vlogin = ContextManager.GetValue("login") ?? string.Empty;

                if (!NomeDePasta(baseNome))
                {
                    return Json(new { sucesso = false, mensagem = "Nome do projeto inválido." });
                }

                if (string.IsNullOrWhiteSpace(vempresa) || vempresa == "Selecione uma empresa")
                {
                    return Json(new { sucesso = false, mensagem = "Empresa não selecionada." });
                }

                string bloqueio = BloqueioCriacao(vlogin);
                if (bloqueio != null)
                {
                    return Json(new { sucesso = false, mensagem = bloqueio });
                }

                // With a single item the base name is used unchanged; with two or more, each
                // project gets a suffix so the names stay distinct.
                bool multi = input.itens.Count > 1;

                List<string> criados = new List<string>();

                for (int idx = 0; idx < input.itens.Count; idx++)
                {
                    ItemSelecionadoInput item = input.itens[idx];
                    if (item == null) continue;

                    string nomeProjeto = baseNome;

                    if (multi)
                    {
                        // Sufixo do nome de cada projeto
                        string sufixoBase = "";
                        // The suffix comes from the item name, then the template, then the IA
                        // type, then "item<n>" counted from 1. Example: base "Vendas" with item
                        // name "Análise Mensal" gives "Vendas_analise_mensal".
                        if (!string.IsNullOrWhiteSpace(item.nome))
                            sufixoBase = item.nome;
                        else if (!string.IsNullOrWhiteSpace(item.template))
                            sufixoBase = item.template;
                        else if (!string.IsNullOrWhiteSpace(item.iaType))
                            sufixoBase = item.iaType;
                        else
                            sufixoBase = "item" + (idx + 1);

                        sufixoBase = LimparNomeModulo(sufixoBase.ToLower());
                        if (string.IsNullOrWhiteSpace(sufixoBase))
                            sufixoBase = "item" + (idx + 1);

                        // Long suffixes are cut to 30 characters, and any underscore left at
                        // either end by the cut is trimmed.
                        if (sufixoBase.Length > 30)
                            sufixoBase = sufixoBase.Substring(0, 30).Trim('_');

                        nomeProjeto = baseNome + "_" + sufixoBase;
                    }

                    string template = item.template ?? "";
                    string iaType = item.iaType ?? "";


                    // Itens de IA usam o marcador __ia__ como template
                    if (item.tipo == "ia")
                    {
                        template = "__ia__";
                        if (string.IsNullOrWhiteSpace(iaType))
                        {
                            return Json(new { sucesso = false, mensagem = "Widget IA sem tipo informado para o projeto: " + nomeProjeto });
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(template) && template != "__ia__" && !NomeDePasta(template))
                    {
                        return Json(new { sucesso = false, mensagem = "Template inválido para o projeto: " + nomeProjeto });
                    }

                    // Verifica se o projeto já existe
                    string query = $"SELECT * FROM aplicativos WHERE empresa='{vempresa.Replace("'", "''")}' AND UPPER(modulo)='{nomeProjeto.ToUpper().Replace("'", "''")}'";
                    var dtExiste = ExecutaSQLDataTable(query, fconexaoap(), "sqlite");
                    if (dtExiste != null && dtExiste.Rows.Count > 0)
                    {
                        return Json(new { sucesso = false, mensagem = "Projeto já existente: " + nomeProjeto });
                    }

                    // 1) grava na tabela aplicativos — só CRIA o registro central
                    string sql = $"INSERT INTO aplicativos (empresa, modulo, tipomodulo, quandocriou, BorderRadius, BoxShadow) VALUES ('{vempresa.Replace("'", "''")}', '{nomeProjeto.Replace("'", "''")}', 'Dashboard Web', strftime('%Y-%m-%d %H:%M:%S','now','localtime'), '0', 'none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;')";
                    // rodascalar returns error text, and any non-empty result aborts. The counter
                    // update below is not checked this way.
                    string err = rodascalar(sql, fconexaoap(), "sqlite");
                    if (!string.IsNullOrEmpty(err))
                    {
                        return Json(new { sucesso = false, mensagem = "Erro ao criar projeto " + nomeProjeto + ": " + err });
                    }

                    // 2) incrementa contador de limite para o usuário
                    string ult = readu("ulimpro", vlogin).Trim();
                    int novoUlimpro = (int)Math.Round(Conversion.Val(ult) + 1);
                    string sqlUpdate = $"UPDATE usuarios SET ulimpro='{novoUlimpro}' WHERE usuario='{vlogin.Replace("'", "''")}'";
                    rodascalar(sqlUpdate, fconexaou(), "sqlite");

                    // 3) pastas do projeto
                    CreateDirectory1(mpathr() + "/TXTs/" + nomeProjeto);
                    CreateDirectory1(mpathr() + "/" + vempresa + "/intranet/" + nomeProjeto);

                    // 4) cria pasta DashboardWeb e o arquivo dashboard1.xml com o widget escolhido
                    string dashDir = $"{mpathr()}/{vempresa}/intranet/{nomeProjeto}/DashboardWeb";
                    CreateDirectory1(dashDir);

                    // IA items get a generated widget file. Items with no template get the company
                    // default or the minimal XML. Items with a template get the template folder
                    // copied into the project.
                    if (item.tipo == "ia")
                    {
                        GerarXmlDashboardIA(dashDir, nomeProjeto, iaType, "dashboard1.xml");
                    }
                    else if (string.IsNullOrWhiteSpace(template))
                    {
                        CriarOuCopiarDashboardXml(vempresa, nomeProjeto, dashDir);
                    }
                    else if (template != "__ia__")
                    {
                        CopiarTemplate(template, vempresa, nomeProjeto);
                    }

                    criados.Add(nomeProjeto);
                }

                if (criados.Count == 0)
                {
                    return Json(new { sucesso = false, mensagem = "Nenhum projeto foi criado." });
                }

                // The first created project becomes the context module. The response lists every
                // created name in order.
                string primeiro = criados[0];
                //grava na sessao
                ContextManager.SetValue("modulo", primeiro);

                return Json(new
                {
                    sucesso = true,
                    mensagem = "Projeto(s) criado(s) com sucesso.",
                    modulo = primeiro,
                    empresa = primeiro,
                    projetos = criados
                });
            }
            catch (Exception ex)
            {
                return Json(new { sucesso = false, mensagem = "Erro ao criar projetos selecionados: " + ex.Message });
            }
        }



        /// <summary>
        /// Cria apenas o projeto base (registro em aplicativos + pastas + controle de limite),
        /// sem criar um dashboard.
        /// Retorna o caminho da pasta DashboardWeb do projeto.
        /// </summary>
        private string CriarProjetoDashboardWebBase(string vempresa, string login, string modulo)
        {
            // grava registro principal
            string sql = $"INSERT INTO aplicativos (empresa, modulo, tipomodulo, quandocriou, BorderRadius, BoxShadow) VALUES ('{vempresa.Replace("'", "''")}', '{modulo.Replace("'", "''")}', 'Dashboard Web', strftime('%Y-%m-%d %H:%M:%S','now','localtime'), '0', 'none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;')";
            rodascalar(sql, fconexaoap(), "sqlite");

            // incrementa controle de novos projetos
            string ult = readu("ulimpro", login).Trim();
            int novoUlimpro = (int)Math.Round(Conversion.Val(ult) + 1);
            string sqlUpdate = $"UPDATE usuarios SET ulimpro='{novoUlimpro}' WHERE usuario='{login.Replace("'", "''")}'";
            rodascalar(sqlUpdate, fconexaou(), "sqlite");

            // pastas base do projeto
            CreateDirectory1($"{mpathr()}/TXTs/{modulo}");
            CreateDirectory1($"{mpathr()}/{vempresa}/intranet/{modulo}");

            // pasta DashboardWeb do projeto
            string dashDir = $"{mpathr()}/{vempresa}/intranet/{modulo}/DashboardWeb";
            CreateDirectory1(dashDir);

            return dashDir;
        }

        /// <summary>
        /// Produces a folder-safe name. FormD splits accented letters so the combining marks can be
        /// dropped, and any character other than a letter, digit, "_" or "-" becomes "_". Runs of
        /// "_" are collapsed and the ends are trimmed. Example: "Relatório #1" becomes
        /// "Relatorio_1". Blank input gives "".
        /// </summary>
        private string LimparNomeModulo(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return "";

            string texto = valor.Trim();

            // Remove acentos e caracteres especiais
            string normalizado = texto.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (char c in normalizado)
            {
                System.Globalization.UnicodeCategory uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append('_');
                    }
                }
            }

            string final = sb.ToString().Normalize(System.Text.NormalizationForm.FormC);

            // Remove múltiplos underscores consecutivos
            while (final.Contains("__"))
            {
                final = final.Replace("__", "_");
            }

            return final.Trim('_');
        }

        /// <summary>
        /// A name passes only if it is one path segment with no invalid or separator characters and
        /// is not made only of dots and spaces. "Vendas" passes, while "../x", "..." and "  " fail.
        /// Both separators are checked explicitly because GetInvalidFileNameChars on Linux does not
        /// include "\".
        /// </summary>
        private static bool NomeDePasta(string nome)
        {
            return !string.IsNullOrWhiteSpace(nome)
                && nome == Path.GetFileName(nome)
                && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && nome.IndexOfAny(new[] { '/', '\\' }) < 0
                && nome.Trim('.', ' ').Length > 0;
        }

        /// <summary>
        /// Returns the blocking message, or null when creation is allowed. If the limit or the used
        /// count is not an integer, no limit applies; "5" used against "5" allowed is reported as
        /// reached.
        /// </summary>
        private string BloqueioCriacao(string login)
        {
            if (decifrar(readu("lprojetos", login)).Trim() == "true")
                return "Sem permissão de criação!";
            string llimpro = decifrar(readu("llimpro", login)).Trim();
            string ulimpro = readu("ulimpro", login).Trim();
            if (int.TryParse(llimpro, out int l) && int.TryParse(ulimpro, out int u) && u >= l)
                return "Limite de novos projetos atingido!";
            return null;
        }

        private int ProximoNumeroDashboard(string dashDir)
        {
            if (!Directory.Exists(dashDir)) return 1;

            int maior = 0;
            foreach (string arquivo in Directory.GetFiles(dashDir, "dashboard*.xml"))
            {
                string nome = Path.GetFileNameWithoutExtension(arquivo).ToLower().Replace("dashboard", "");
                if (int.TryParse(nome, out int numero) && numero > maior) maior = numero;
            }

            return maior + 1;
        }



        /// <summary>
        /// Each subfolder of Templates_MyBI becomes an entry with its folder name, a title with
        /// underscores turned into spaces, and whether it has a "carrosel" subfolder, matched in
        /// any case. Entries are ordered by title. A missing root still returns success with an
        /// empty list.
        /// </summary>
        [HttpGet("Aplicativos/listarTemplates")]
        public IActionResult ListarTemplates()
        {
            string caminhoRaiz = Path.Combine(mpathr(), "wwwroot", "Templates_MyBI");
            if (!Directory.Exists(caminhoRaiz))
                return Json(new { sucesso = true, templates = Array.Empty<object>() });

            var pastas = Directory.GetDirectories(caminhoRaiz)
                .Select(pasta =>
                {
                    string nome = Path.GetFileName(pasta);
                    string titulo = nome.Replace("_", " ");
                    string caminhoCarrosel = Directory.GetDirectories(pasta).FirstOrDefault(d => Path.GetFileName(d).Equals("carrosel", StringComparison.OrdinalIgnoreCase)) ?? "";
                    bool temCarrosel = !string.IsNullOrEmpty(caminhoCarrosel);
                    return new { nome, titulo, temCarrosel };
                })
                .OrderBy(t => t.titulo)
                .ToList();

            return Json(new { sucesso = true, templates = pastas });
        }


        /// <summary>
        /// Creates one project holding one dashboard file per widget, where t is the widget type
        /// and n is its optional display name. The permission check and the duplicate check run
        /// before anything is written.
        /// </summary>
        [HttpPost("Aplicativos/criarTodosIA")]
        public IActionResult CriarTodosIA([FromBody] CriarTodosIAInput input)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.Nome))
                return Json(new { sucesso = false, mensagem = "Módulo requerido!" });

            if (input.itens == null || input.itens.Count == 0)
                return Json(new { sucesso = false, mensagem = "Nenhum widget informado." });

            string nomeSegmento = input.Nome.Trim();
            string vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string vlogin = ContextManager.GetValue("login") ?? string.Empty;

            if (!NomeDePasta(nomeSegmento))
                return Json(new { sucesso = false, mensagem = "Nome do módulo inválido!" });

            if (string.IsNullOrWhiteSpace(vempresa) || vempresa == "Selecione uma empresa")
                return Json(new { sucesso = false, mensagem = "Empresa não selecionada." });

            string bloqueio = BloqueioCriacao(vlogin);
            if (bloqueio != null)
                return Json(new { sucesso = false, mensagem = bloqueio });

            try
            {
                // Verifica se projeto já existe
                string query = $"SELECT * FROM aplicativos WHERE empresa='{vempresa.Replace("'", "''")}' AND UPPER(modulo)='{nomeSegmento.ToUpper().Replace("'", "''")}'";
                var dt = ExecutaSQLDataTable(query, fconexaoap(), "sqlite");
                if (dt != null && dt.Rows.Count > 0)
                    return Json(new { sucesso = false, mensagem = "Projeto já existente!" });

                // 1. Registra o projeto no banco
                string sql = $"INSERT INTO aplicativos (empresa, modulo, tipomodulo, quandocriou, BorderRadius, BoxShadow) VALUES ('{vempresa.Replace("'", "''")}', '{nomeSegmento.Replace("'", "''")}', 'Dashboard Web', strftime('%Y-%m-%d %H:%M:%S','now','localtime'), '0', 'none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;')";
                rodascalar(sql, fconexaoap(), "sqlite");

                // 2. Atualiza limite de projetos do usuário
                string ult = readu("ulimpro", vlogin).Trim();
                int novoUlimpro = (int)Math.Round(Conversion.Val(ult) + 1);
                string sqlUpdate = $"UPDATE usuarios SET ulimpro='{novoUlimpro}' WHERE usuario='{vlogin.Replace("'", "''")}'";
                rodascalar(sqlUpdate, fconexaou(), "sqlite");

                // 3. Cria pastas do projeto
                CreateDirectory1($"{mpathr()}/TXTs/{nomeSegmento}");
                CreateDirectory1($"{mpathr()}/{vempresa}/intranet/{nomeSegmento}");
                string segmentoDir = $"{mpathr()}/{vempresa}/intranet/{nomeSegmento}/DashboardWeb";
                CreateDirectory1(segmentoDir);

                // 4. Gera um dashboardX.xml para cada widget (numerado, nunca repete)
                int numDashboard = 1;
                foreach (var item in input.itens)
                {
                    if (string.IsNullOrWhiteSpace(item.t)) continue;

                    // The dashboard title falls back to the widget type when no name is given.
                    string subNome = string.IsNullOrWhiteSpace(item.n) ? item.t : item.n;
                    string nomeArquivo = $"dashboard{numDashboard}.xml";
                    GerarXmlDashboardIA(segmentoDir, subNome, item.t, nomeArquivo);
                    numDashboard++;
                }

                // Grava na sessão
                ContextManager.SetValue("modulo", nomeSegmento);

                return Json(new { sucesso = true });
            }
            catch (Exception ex)
            {
                return Json(new { sucesso = false, mensagem = "Erro ao criar segmento: " + ex.Message });
            }
        }




        /// <summary>
        /// The template name must pass NomeDePasta before it is combined into a path. A missing
        /// template folder or carousel folder yields success with no images.
        /// </summary>
        [HttpGet("Aplicativos/carrosel")]
        public IActionResult Carrosel(string template)
        {
            if (string.IsNullOrWhiteSpace(template))
                return Json(new { sucesso = false, mensagem = "Template não informado." });

            if (!NomeDePasta(template))
                return Json(new { sucesso = false, mensagem = "Template inválido." });

            string caminhoTemplate = Path.Combine(mpathr(), "wwwroot", "Templates_MyBI", template);
            if (!Directory.Exists(caminhoTemplate))
                return Json(new { sucesso = true, imagens = Array.Empty<string>() });

            // The carousel folder is matched in any case. When none exists, the result is "", and
            // Directory.Exists("") is false, so an empty list is returned.
            string pastaCarrosel = Directory.GetDirectories(caminhoTemplate).FirstOrDefault(d => Path.GetFileName(d).Equals("carrosel", StringComparison.OrdinalIgnoreCase)) ?? "";
            if (!Directory.Exists(pastaCarrosel))
                return Json(new { sucesso = true, imagens = Array.Empty<string>() });

            string[] extensoes = { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
            // Extensions are lowercased before the check, so ".PNG" counts. Files are ordered by
            // full path. Each URL uses the lowercase "carrosel" segment and an escaped file name,
            // so "foto 1.png" becomes "foto%201.png".
            var imagens = Directory.GetFiles(pastaCarrosel)
                .Where(f => extensoes.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => f)
                .Select(f =>
                {
                    string nomeArquivo = Uri.EscapeDataString(Path.GetFileName(f));
                    return "/Templates_MyBI/" + template + "/carrosel/" + nomeArquivo;
                })
                .ToList();

            return Json(new { sucesso = true, imagens });
        }

    }
}
