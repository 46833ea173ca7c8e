/*
 * Builds the data for the dashboard project settings page of one company and one module. The
 * company, module and login are resolved from the query string, then the posted form, then stored
 * context values, and the company and module are written back to context for later requests. After
 * the login and licence checks, it reads SQLite tables for the company, the module's settings,
 * groups, administrators, authorised users and connections. It also reads files on disk for the
 * module's dashboards, backups and numbered links under "tv". Everything ends up in ViewBag
 * entries that the view reads by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using TelleNo.Architecture.Web;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.DataFederation;
using DevExpress.DataAccess.Sql;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
public partial class ConfiguracoesDashboardWebController : BaseController
    {
        [HttpGet("ConfiguracoesDashboardWeb")]
        public IActionResult ConfiguracoesDashboardWeb()
        {
            string? ss = ContextManager.GetValue("cenario");

            // The module comes from the query string first; lempresa and modulo are class members
            // rather than locals, so the values resolved here are what the later queries and paths
            // in this method use.
            ViewBag.adm = ContextManager.GetValue("adm");
                    modulo = Request.Query["modulo"].ToString();
            string login = Request.Query["login"].ToString();
           
                // A blank or missing company falls back to the stored context value, and an empty
                // string if that is missing too. A non-blank company is saved so that later
                // requests without it still resolve to the same company.
                if (lempresa==null||lempresa.Trim() == "")
                {
                    lempresa = ContextManager.GetValue("lempresa") ?? string.Empty; ;
                }
                else
                {
                   ContextManager.SetValue("lempresa", lempresa);
                }
                    // Form values only fill gaps the query string left. With a module of "vendas"
                    // in the query, neither the "modulo" nor the "hmodulo" form field is read.
                    if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
                {
                    // This first test is exact, so a module of only spaces skips "modulo" but is
                    // caught by the trimmed test below, which then tries the hidden "hmodulo"
                    // field.
                    if (modulo == "")
                    { modulo = Request.Form["modulo"].ToString(); }

                    if (modulo.Trim() == "")
                    { modulo = Request.Form["hmodulo"].ToString(); }


                    if (login.Trim() == "")
                    { login = Request.Form["login"].ToString(); }
                }

                // Last fallback is the stored module, and the result is stored back even when it
                // is empty, so context always holds what this request used.
                if(modulo=="")
                {
                    modulo = ContextManager.GetValue("modulo") ?? string.Empty;
                }
                ContextManager.SetValue("modulo", modulo);
                // Runs only after the company is resolved, because it receives that value; it
                // comes before the login and licence checks, so it also runs for requests that are
                // redirected or rejected below.
                GarantirEstruturaDashboardWeb(lempresa);
                if (login.Trim() == "")
                { login = ContextManager.GetValue("login") ?? string.Empty;; }


                // With no login from query, form or context, the user is sent away before any
                // company data is read.
                if (string.IsNullOrEmpty(login))
                {
                    return this.RedirectToAction("modulos_sair");
                }

                // A licence result of "-2" renders the view with only the message and the few
                // ViewBag values set above; none of the lists below are built.
                if (validacao()=="-2")
                {
                    respwrite("Licenciamento inválido.",false);
                    return View();
                }




            // Comma-separated names that the view reads as two groups: text fields in campos and
            // checkbox fields in checks. Each name matches a ViewBag entry set further down, so a
            // new setting has to be added both here and there.
            ViewBag.campos = "NomeProjeto,amigavel,HorasAtualizacao,MinutosAtualizacao,SegundosAtualizacao,";
            ViewBag.campos = ViewBag.campos + "HorasRodizio,MinutosRodizio,SegundosRodizio,charnot,parametrosdireto,GoogleMapsApiKey,GoogleMapId,";
            ViewBag.campos = ViewBag.campos + "BingMapsApiKey,BorderRadius,BoxShadow,lstgrupo,habilitarnomeh,ntitulo,AzureMapsApiKey,ordem,cenarios_aut";
            ViewBag.checks = "sair,lnav,lTempoAtualizacao,lTempoRodizio,ltempo,ltema,removerfiltro,novabi,ogerenciarpainel,oenviarporemail,oabrirprojeto,omaximizar,ovisualizar,oatualizar,oia,";
            ViewBag.checks = ViewBag.checks + "exportar,ismobile,ismobile0,desativar,nresponsivo,maiusculo,lgrade,nformatacao,enablesobfiltro,lExpandirMenuMobile,lfullscreen,lAtivarInformacaoPorComponente,";
            ViewBag.checks = ViewBag.checks + "lSalvarFiltroMestreEstacao,lUsarAutoSalvarCompartilharEstadoDashFiltro,lVoltarLayoutModoClassicoGlobal,lAplicarNovoLayoutProjeto,voltarformatacao,inspector,porusuario,olimpar,ocarregando,ocultarlivre,UsarAutoSalvarParametro,oiai,ocultarsetamenu,menucompacto";


            // Single quotes in the company are doubled before being put into the literal, so
            // "O'Neil" becomes 'O''Neil'. The empresas table is read to find a company-specific
            // connection.
            DataTable dt = ExecutaSQLDataTable("Select * from empresas where empresa='" + lempresa.Replace("'", "''") + "'",
               fconexaoemp(), "sqlite", "", "", 0, null, "");


                

                // When the company row is missing, both values are empty and the connection notice
                // below is not shown.
                string stringconexao = dt != null && dt.Rows.Count > 0 ? snull(dt.Rows[0]["empstringweb"], "") : "";
            string tipostringconexao= dt != null && dt.Rows.Count > 0 ? snull(dt.Rows[0]["emptipostring"], "") : "";

            // The notice appears only when both the connection string and its database type are
            // filled.
            if (stringconexao!="" && tipostringconexao!="")
            {
                    ViewBag.t3 = true;
                    ViewBag.t4aa = "Conexão da empresa ativada: " + stringconexao;
                    ViewBag.t4bb = "Banco de Dados: " + tipostringconexao;
            }



            // Users other than adm or master, and without the multi flag, lose the configuration,
            // company and profile menus. They lose the management menu too unless they are marked
            // as creator or adm.
            if (Session("login")!= "adm" && Session("login") != "master" && Session("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
                ViewBag.mperfis = false;
                if (Session("criador") != "sim" && Session("adm") != "sim")
                {
                    ViewBag.gerVisible = false;
                }
            }


            // Loads the settings row for this module in this company. Only the first row is used,
            // and every value below falls back to an empty string or false when no row exists.
            DataTable dt2 = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + modulo.Replace("'", "''") + "' and empresa='" + lempresa.Replace("'", "''") + "'",
                                        fconexaoap(), "sqlite", "", "", 0, null, "");

            ViewBag.NomeProjeto = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["modulo"], "") : "";
            ViewBag.amigavel = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["amigavel"], "") : "";
            ViewBag.ntitulo = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["ntitulo"], "") : "";
            // The group saved for the module, used only to mark the matching entry of the group
            // list as selected.
            string wgrupo = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["lstgrupo"], "") : "";
            ViewBag.habilitarnomeh= dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["habilitarnomeh"], "") : "";

            // All groups of the company, in name order. The match against the saved group is exact
            // and case-sensitive.
            DataTable dtg = ExecutaSQLDataTable("Select nome from grupos where empresa='" + lempresa.Replace("'", "''") + "' order by nome",
                   fconexaogr(), "sqlite", "", "", 0, null, "");

            List<SelectListItem> listgrupo = new List<SelectListItem>();
            listgrupo = new List<SelectListItem>();
          
            if (dtg!=null)
            {
                for (int x = 0; x <= dtg.Rows.Count - 1; x++)
                {
                    string texto1 = snull(dtg.Rows[x]["nome"], "");
                    listgrupo.Add(new SelectListItem { Text = texto1, Value = texto1, Selected=texto1== wgrupo });

                }
            }

            ViewBag.lstgrupo = listgrupo;

            List<SelectListItem> lstemp2 = new List<SelectListItem>();
            // grupoold points to the same list object as lstgrupo, not a copy.
            ViewBag.grupoold = ViewBag.lstgrupo;
            ViewBag.ordem = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["ordem"], "") : "";
             
            ViewBag.HorasAtualizacao= dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["HorasAtualizacao"], "") : "";
            ViewBag.MinutosAtualizacao = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["MinutosAtualizacao"], "") : "";
            ViewBag.SegundosAtualizacao = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["SegundosAtualizacao"], "") : ""; 

            ViewBag.Horasrodizio = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["HorasRodizio"], "") : ""; 
            ViewBag.MinutosRodizio = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["MinutosRodizio"], "") : ""; 
            ViewBag.SegundosRodizio= dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["SegundosRodizio"], "") : ""; 
            ViewBag.charnot = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["charnot"], "") : ""; 
            ViewBag.parametrosdireto = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["parametrosdireto"], "") : ""; 
            ViewBag.GoogleMapsApiKey = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["GoogleMapsApiKey"], "") : "";
            ViewBag.GoogleMapId = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["GoogleMapId"], "") : ""; 
            ViewBag.BingMapsApiKey = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["BingMapsApiKey"], "") : ""; 
            ViewBag.AzureMapsApiKey = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["AzureMapsApiKey"], "") : ""; 
            ViewBag.BorderRadius = dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["BorderRadius"], "") : ""; 
            ViewBag.BoxShadow= dt2 != null && dt2.Rows.Count > 0 ? snull(dt2.Rows[0]["BoxShadow"], "") : ""; 
            // These two values do not come from the database; they are fixed defaults for the new
            // layout.
            ViewBag.BorderRadiusNovoLayout= "0"; 
            ViewBag.BoxShadowNovoLayout = "none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;";

            // Flags are read as text and converted by sbool. The DataRow indexer throws if a
            // column is missing, so every column named here must exist in the aplicativos table.
            ViewBag.lVoltarLayoutModoClassicoGlobal = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lVoltarLayoutModoClassicoGlobal"].ToString()) : false;
            ViewBag.sair = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["sair"].ToString()) : false;
            ViewBag.lnav = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lnav"].ToString()) : false;
            ViewBag.ocultarsetamenu = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ocultarsetamenu"].ToString()) : false;
            ViewBag.menucompacto = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["menucompacto"].ToString()) : false;
            ViewBag.lTempoAtualizacao = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lTempoAtualizacao"].ToString()) : false;
            ViewBag.lTempoRodizio = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lTempoRodizio"].ToString()) : false;
            ViewBag.ltempo = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ltempo"].ToString()) : false;
            ViewBag.ltema = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ltema"].ToString()) : false;
            ViewBag.removerfiltro = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["removerfiltro"].ToString()) : false;
            // Only novabi is checked with Columns.Contains, so it is the one flag that reads as
            // false instead of throwing when its column is absent.
            ViewBag.novabi = dt2!=null && dt2.Rows.Count > 0 && dt2.Columns.Contains("novabi") ? sbool(dt2.Rows[0]["novabi"].ToString()) : false;
            ViewBag.ocultarlivre = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ocultarlivre"].ToString()) : false;
            ViewBag.olimpar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["olimpar"].ToString()) : false;
            ViewBag.ogerenciarpainel = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ogerenciarpainel"].ToString()) : false;
            ViewBag.oenviarporemail = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["oenviarporemail"].ToString()) : false;
            ViewBag.oabrirprojeto = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["oabrirprojeto"].ToString()) : false;
            ViewBag.omaximizar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["omaximizar"].ToString()) : false;
            ViewBag.ovisualizar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ovisualizar"].ToString()) : false;
            ViewBag.oatualizar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["oatualizar"].ToString()) : false;
            ViewBag.oia = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["oia"].ToString()) : false;
            ViewBag.oiai = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["oiai"].ToString()) : false;
            ViewBag.ocarregando = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ocarregando"].ToString()) : false;
            ViewBag.exportar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["exportar"].ToString()) : false;
            ViewBag.ismobile = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ismobile"].ToString()) : false;
            ViewBag.ismobile0 = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["ismobile0"].ToString()) : false;
            ViewBag.desativar = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["desativar"].ToString()) : false;
            ViewBag.nresponsivo = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["nresponsivo"].ToString()) : false;
            ViewBag.maiusculo = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["maiusculo"].ToString()) : false;
            ViewBag.lgrade = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lgrade"].ToString()) : false;
            ViewBag.nformatacao = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["nformatacao"].ToString()) : false;
            ViewBag.enablesobfiltro = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["enablesobfiltro"].ToString()) : false;
            ViewBag.lExpandirMenuMobile = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lExpandirMenuMobile"].ToString()) : false;
            ViewBag.voltarformatacao = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["voltarformatacao"].ToString()) : false;
            ViewBag.lfullscreen = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lfullscreen"].ToString()) : false;
            ViewBag.lAtivarInformacaoPorComponente = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lAtivarInformacaoPorComponente"].ToString()) : false;
            ViewBag.lUsarAutoSalvarCompartilharEstadoDashFiltro= dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lUsarAutoSalvarCompartilharEstadoDashFiltro"].ToString()) : false;
            // The ViewBag name (lUsarAutoSalvarParametros) and the column name
            // (UsarAutoSalvarParametro) differ, and the checks list above uses the column name.
            ViewBag.lUsarAutoSalvarParametros= dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["UsarAutoSalvarParametro"].ToString()) : false;
            // The column is named here in lower case. DataTable resolves a column name
            // case-insensitively when there is no exact match, so the mixed-case column is still
            // found.
            ViewBag.lSalvarFiltroMestreEstacao = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lsalvarfiltromestreestacao"].ToString()) : false;
            ViewBag.inspector = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["inspector"].ToString()) : false;
            ViewBag.porusuario = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["porusuario"].ToString()) : false;
            ViewBag.lAplicarNovoLayoutProjeto = dt2 != null && dt2.Rows.Count > 0 ? sbool(dt2.Rows[0]["lAplicarNovoLayoutProjeto"].ToString()) : false;



            // lstemp is the log user list and starts with adm and master ahead of the company's
            // users; lstweb gets only the company's users.
            List<SelectListItem> lstemp = new List<SelectListItem>();
            List<SelectListItem> lstweb = new List<SelectListItem>();
            lstemp.Insert(0, new SelectListItem { Value = "adm", Text = "adm" });
            lstemp.Insert(1, new SelectListItem { Value = "master", Text = "master" });
            ViewBag.lempresa = lempresa;

            // Administrator users of the company. When this returns null, all three user lists
            // stay empty, apart from the two fixed entries in lstemp.
            DataTable dtus = ObtenhaClientesDatatableUsuariosAdministradores(lempresa);

            if (dtus != null)
            {
                // Users already authorised for this module; the query runs once, outside the user
                // loop.
                DataTable dtuserautorizados = ExecutaSQLDataTable("Select * from autorizados where projeto='" + modulo.Replace("'", "''") + "' and empresa='" + lempresa.Replace("'", "''") +"'",
                  fconexaoup(), "sqlite", "", "", 0, null, "");
                foreach (DataRow dr in dtus.Rows)
                {

                    // Users with a blank name are left out of all three lists.
                    if (!string.IsNullOrEmpty(dr["Nome"].ToString()))
                    {
                        lstweb.Insert(lstweb.Count(),
                            new SelectListItem { Value = dr["Nome"].ToString(), Text = dr["Nome"].ToString() });
                        lstemp.Insert(lstemp.Count(), new SelectListItem { Value = dr["Nome"].ToString(), Text = dr["Nome"].ToString() });

                        bool autoselect = false;
                    
                        // A user is preselected when any authorised row has exactly the same name.
                        // For example, "ana" authorised preselects "ana" but not "Ana".
                        if (dtuserautorizados != null && dtuserautorizados.Rows.Count>0)
                        {
                            foreach (DataRow dr2 in dtuserautorizados.Rows)
                            {
                                if (dr2["usuario"].ToString() == dr["Nome"].ToString())
                                {
                                    autoselect = true;
                                    break;
                                }
                        }
                        }
                        // lstemp2 is the one list that carries the authorisation state; it becomes
                        // lstusuarios.
                        lstemp2.Insert(lstemp2.Count(), new SelectListItem { Value = dr["Nome"].ToString(), Text = dr["Nome"].ToString(), Selected=autoselect });
                    }
                }
            }
            ViewBag.lstusuarios = lstemp2;
            ViewBag.ddlUsuariosAutorizacaoPorAba = lstweb;
            ViewBag.ddlusuariolog = lstemp;
            List<SelectListItem> lstport = new List<SelectListItem>();
            // Numbers 1 to 200 are probed as file names under the "tv" folder, and each existing
            // file becomes an option. A file named 201 or "07" is never listed.
            for (int x = 1; x <= 200; x++)
            {
                if (System.IO.File.Exists(mpathr() + "/tv/" + x.ToString()))
                {
                    lstport.Insert(lstport.Count(),
                        new SelectListItem { Value = x.ToString().Trim(), Text = x.ToString().Trim() });
                }
            }

            ViewBag.apagarlink = lstport;



            List<SelectListItem> lstemp4 = new List<SelectListItem>();
            // All companies by default. Users who are not adm, master or multi, and who lack the
            // empresas flag, see only their own company when one is stored.
            string empresas = reademps();

            if (ContextManager.GetValue("lempresa")!="" && ContextManager.GetValue("empresas")!="sim" && ContextManager.GetValue("login")!="adm" && ContextManager.GetValue("multi")!="true" && ContextManager.GetValue("login") != "master")
            {
                empresas = ContextManager.GetValue("lempresa") ?? string.Empty;; 
            }
            // The list is split on commas and sorted before trimming, so a leading space can
            // change an entry's position. Empty entries, for example from a trailing comma, are
            // skipped below.
            string[] empresa = empresas.Split(",", StringSplitOptions.None);   
            Array.Sort(empresa);
            for (int c = 0; c < empresa.Length; c++)
            {

                if (empresa[c].Trim() != "")
                {
                    lstemp4.Insert(lstemp4.Count(),
                        new SelectListItem { Value = empresa[c].Trim(), Text = empresa[c].Trim() });
                }
            }


            ViewBag.dempresa = lstemp4;

            // Each list starts empty, since a SelectList over an empty string has no items.
            List<SelectListItem> list10 = new List<SelectListItem>(new SelectList(""));
            List<SelectListItem> list20 = new List<SelectListItem>(new SelectList(""));
            List<SelectListItem> list30 = new List<SelectListItem>(new SelectList(""));
            List<SelectListItem> list40 = new List<SelectListItem>(new SelectList(""));
            List<SelectListItem> list55 = new List<SelectListItem>(new SelectList(""));

            DataTable dtcon = ExecutaSQLDataTable("Select * from conexoes where empresa='" + lempresa.Replace("'", "''") + "'",
                fconexaocon(), "sqlite", "", "", 0, null, "");

            // Dashboards of the project, ordered; a null result becomes an empty list so the loops
            // below simply add nothing.
            List<DashboardsOrder> dashlist = ObtenhaDashboardIdsPorProjeto(mpath("")) ?? new List<DashboardsOrder>();

            // Built from the working directory, company and module. The check below keeps a module
            // such as "../../x" from pointing the storage outside the company's intranet folder.
            string pastaIntranet = System.IO.Directory.GetCurrentDirectory() + "/" + lempresa + "/intranet";
            string pastaPainel = pastaIntranet + "/" + modulo + "/DashboardWeb";

            if (dashlist.Count > 0 && CaminhoDentroDaPasta(pastaIntranet, pastaPainel))
            {
                // Only the first dashboard is loaded, and its data sources fill the data source
                // combo, with the component name as value and the display name as text.
                var userSpecificStorage = new UserSpecificDataSourceStorage(pastaPainel, lempresa, login, modulo, Session("dashboardid"), "", Session("adm"));
                var dashboard2 = userSpecificStorage.LoadObjDashboard(dashlist[0].Id);
                foreach (var dashboardDataSource in dashboard2.DataSources)
                {
                    list55.Insert(list55.Count(),
                        new SelectListItem { Value = dashboardDataSource.ComponentName, Text = dashboardDataSource.Name });
                }
              
            }
            ViewBag.ASPxComboBoxFonteDados = list55;
            // Connection names of the company become the list of data source checkboxes.
            if (dtcon != null)
            {
                for (int i = 0; i <= dtcon.Rows.Count - 1; i++)
                {
                    string texto1 = snull(dtcon.Rows[i]["nome"], "");
                    list10.Insert(list10.Count(), new SelectListItem { Text = texto1, Value = texto1 });

                }
            }
          
            ViewBag.CheckBoxListFontesDados = list10;
            List<ListViewJuncaoFonteDados> listviewdados = new List<ListViewJuncaoFonteDados>();
           
            // list20 and list30 get the same id and name pairs but are separate lists, one for the
            // dashboard checkboxes and one for the tab combo.
            foreach (var dashItem in dashlist)
            {
                list20.Insert(list20.Count(), new SelectListItem { Value = dashItem.Id.ToString(), Text = dashItem.Name.ToString() });
                list30.Insert(list30.Count(), new SelectListItem { Value = dashItem.Id.ToString(), Text = dashItem.Name.ToString() });

      
            }
            ViewBag.chkDashboards = list20;
            ViewBag.ASPxComboBoxAbaFonteDados = list30;
            IEnumerable<string> dashboardIds = dashlist.Select(dash => dash.Id);
           

            // Each entry maps a dashboard key to a text of "source!junction" pairs separated by
            // "|".
            var juncao = ObtenhaJuncaoFonteDados(dashboardIds.ToArray());
            DataTable dtj = new DataTable();


            dtj.Columns.Add("Aba", typeof(string));
            dtj.Columns.Add("Fonte de Dados", typeof(string));
            dtj.Columns.Add("Nome da junção de fonte de dados", typeof(string));
            // Example: key "1" with "Sales!J1|Clients!J2|" gives two rows, ("1","Sales","J1") and
            // ("1","Clients","J2"). The empty piece after the last "|" is skipped, and a non-empty
            // piece without "!" throws when index 1 is read.
            foreach (var item in juncao)
            {
                string[] texto = item.Value.Split("|", StringSplitOptions.None);
                foreach (string s in texto)
                {
                    if (s != string.Empty)
                    {
                        string df = s.Split("!")[0];
                        string nj = s.Split("!")[1];
                        DataRow drj = dtj.NewRow();
                        drj[0] = item.Key;
                        drj[1] = df;
                        drj[2] = nj;                        
                        dtj.Rows.Add(drj);
                    }
                }
            }
            ViewBag.dtjuncao = dtj;

            List<SelectListItem> listdback = new List<SelectListItem>();
            // Backups live under the root path, per company and module; the folder check keeps the
            // company and module values from leading outside BackupGeral.
            string pbackup = mpathr() + "/BackupGeral/" + lempresa + "/" + modulo + "/DashboardWeb";
            
            if (CaminhoDentroDaPasta(mpathr() + "/BackupGeral", pbackup) && System.IO.Directory.Exists(pbackup))
            {
                // Despite the variable name, this lists files, not folders, and each full file
                // path is used as both value and text of an option.
                string[] directories = System.IO.Directory.GetFiles(pbackup, "*.*");
                for (int x = 0; x <= directories.Length - 1; x++)
                {
                    FileInfo info = new FileInfo(directories[x]);
                    string hh = directories[x].Trim() + "/" + info.CreationTime.ToString();
                    listdback.Insert(listdback.Count(), new SelectListItem { Value = directories[x].Trim(), Text = directories[x].Trim() });

                }
            }
            ViewBag.dbackup = listdback;


            DataTable dtcores = new DataTable();
            dtcores.Columns.Add("Nome", typeof(string));
            dtcores.Columns.Add("Cor", typeof(string));



            // The palette text uses the same "name!colour|name!colour" layout as the junctions,
            // and every non-empty piece needs a "!".
            string itenscorletary = ObtenhaPaletasCores();

            string[] corp = itenscorletary.Split("|", StringSplitOptions.None);
            foreach (string s in corp)
            {
                if (s != string.Empty)
                {
                    string cmd = s.Split("!")[0];
                    string cor = s.Split("!")[1];
                    DataRow drcor = dtcores.NewRow();
                    drcor[0] = cmd;
                    drcor[1] = cor;
                    dtcores.Rows.Add(drcor);
                }
            }

            ViewBag.datacor = dtcores;

            return View();          
        }

        /// <summary>
        /// Both paths are made absolute, stripped of trailing separators and given exactly one, so
        /// a folder counts as inside itself. The sibling "/a/intranet2" gives "/a/intranet2/",
        /// which does not start with "/a/intranet/", so it is rejected. "/a/intranet/x/.." is
        /// resolved to the base folder first. The comparison is ordinal, so letter case must match.
        /// </summary>
        private static bool CaminhoDentroDaPasta(string pasta, string caminho)
        {
            string basePasta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string alvo = Path.GetFullPath(caminho).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return alvo.StartsWith(basePasta, StringComparison.Ordinal);
        }

       

    }


}
