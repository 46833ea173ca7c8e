/*
 * Lets a user pick a dashboard tab, choose which of its data sources run offline, and schedule
 * periodic extraction for that tab. The GET action fills ViewBag with two select lists (tabs, and
 * the tab's non-offline data sources) and the stored hour settings, then renders the view. The
 * POST action checks the tab name, and for each data source left out of the new offline list it
 * points dashboard XML items and parameters from the "_offline" source back to a name read from a
 * config file, deleting cached .dat and .json files. It then stores the new list in modulos.ini
 * and the hours in config_job.ini, and re-registers a Hangfire recurring job keyed by company,
 * module and tab. Both actions read the session values "modulo", "login", "dashboardid" and "adm"
 * and the "lempresa" context value, and NomeAbaValido guards every tab name that ends up in a file
 * path.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using BIWeb;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Holds no fields; all state lives in session, ini files and the dashboard XML on disk.
    /// </summary>
    public class ConfigDashbWebOfflineController : BaseController
    {
        /// <summary>
        /// When no tab ids are found, both lists stay empty and dhoras/ahoras are never set, but
        /// the view is still rendered.
        /// </summary>
        [HttpGet]
        public IActionResult ConfigDashbWebOffline()
        {
            string lempresa = ContextManager.GetValue("lempresa");
            string modulo = Session("modulo");
            string xlogin = Session("login");

            // A string is a sequence of chars, so a SelectList over "" yields no items and both
            // lists start empty.
            var itens = new List<SelectListItem>(new SelectList(""));
            var itens1 = new List<SelectListItem>(new SelectList(""));

            // The first id returned becomes the default tab.
            var dashboardIdsOrdenados = ObtenhaDashboardIdsPorProjeto(mpath(""));

            if (dashboardIdsOrdenados.Count > 0)
            {
                string aba1 = dashboardIdsOrdenados[0].Id;
                // The "aba" query value replaces the default only when it is present and passes
                // NomeAbaValido, because it later names files; for example "?aba=../x" fails on
                // the slash and the first tab is kept.
                if (Request.Query["aba"] != "")
                {
                    string vaba = Request.Query["aba"];
                    if (vaba != null && NomeAbaValido(vaba))
                    {
                        aba1 = vaba;
                    }
                }

                // The storage root is the current directory plus company, "/intranet/", module and
                // "/DashboardWeb"; the chosen tab's dashboard is loaded from it.
                UserSpecificDataSourceStorage storage = new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + '/' + lempresa + "/intranet/" + modulo + "/DashboardWeb", lempresa, xlogin, modulo, Session("dashboardid"), "", Session("adm"));
                var dashboard = storage.LoadObjDashboard(aba1);

                foreach (var w in dashboardIdsOrdenados)
                {
                    bool a_selec = false;
                    if (aba1 == w.Id)
                    {
                        a_selec = true;
                    }

                    // Inserting at Count appends, so tabs keep the order returned earlier; only
                    // the current tab is marked selected.
                    itens.Insert(itens.Count(), new SelectListItem { Value = w.Id.ToString(), Text = w.Name.ToString(), Selected = a_selec });
                }

                // The key is module_tab_offline; for module "fin" and tab "vendas" it is
                // "fin_vendas_offline", and its value is a comma-separated list of data source
                // names.
                string modulosoffline_temp = read(mpath("") + "/modulos.ini", Session("modulo") + "_" + aba1 + "_offline");

                string[] separadas = Strings.Split(modulosoffline_temp, ",");

                // A leading blank item is added before the data sources, giving the view an empty
                // choice.
                itens1.Insert(itens1.Count(), new SelectListItem { Value = "", Text = "" });

                foreach (DevExpress.DashboardCommon.IDashboardDataSource m in dashboard.DataSources)
                {
                    // InStr is 1-based and returns 0 when the text is absent, so only data sources
                    // whose names do not contain "_offline" are listed; the generated offline
                    // copies are hidden.
                    if (Strings.InStr(m.Name, "_offline") == 0)
                    {
                        bool f_selec = false;
                        // The scan stops at the first matching list entry, so a match anywhere in
                        // the list keeps the item selected.
                        for (int i = 0; i < separadas.Length; i++)
                        {
                            f_selec = false;
                            // Blank entries, such as the one left by a trailing comma, are
                            // skipped.
                            if (!string.IsNullOrEmpty(Strings.Trim(separadas[i])))
                            {
                                if (m.Name == separadas[i])
                                {
                                    f_selec = true;
                                    break;
                                }
                            }
                        }

                        // The option value is the component name while the visible text is the
                        // data source name.
                        itens1.Insert(itens1.Count(), new SelectListItem { Value = m.ComponentName.ToString(), Text = m.Name.ToString(), Selected = f_selec });
                    }
                }

                string path_upar = mpath("") + "/TXTs/" + Session("modulo") + "/config_job.ini";
                path_upar = path_upar.Replace("/", "/");

                // The module's TXTs folder is created if absent before its config_job.ini is read.
                if (!System.IO.Directory.Exists(mpath("") + "/TXTs/" + Session("modulo")))
                {
                    System.IO.Directory.CreateDirectory(mpath("") + "/TXTs/" + Session("modulo"));
                }

                // Keys are tab_module_dhoras and tab_module_ahoras; salvar_aba uses dhoras as a
                // daily hour and ahoras as an hour interval.
                ViewBag.dhoras = cread(path_upar, aba1 + '_' + Session("modulo") + "_dhoras");
                ViewBag.ahoras = cread(path_upar, aba1 + '_' + Session("modulo") + "_ahoras");
            }

            ViewBag.saba = itens;
            ViewBag.loffline = itens1;

            return View("~/Views/ConfiguracoesDashboardWeb/ConfigDashbWebOffline.cshtml");
        }

        /// <summary>
        /// dados.loffline is the comma-separated offline list; an invalid tab name returns a false
        /// status before any file is touched.
        /// </summary>
        [HttpPost]
        public ActionResult salvar_aba([FromBody] Iaba dados)
        {
            string lempresa = ContextManager.GetValue("lempresa");
            string modulo = Session("modulo");
            string xlogin = Session("login");
            string ahoras = dados.ahoras;
            string dhoras = dados.dhoras;
            string aba = dados.aba;
            string mensoff = dados.loffline;

            if (!NomeAbaValido(aba))
            {
                return Ok(new RespostaStatus<bool>(false));
            }

            // vpathx is the tab's dashboard XML under mpath, a different root from the storage
            // path built from the current directory.
            string vpathx = mpath("") + "/intranet/" + modulo + "/DashboardWeb/" + aba + ".xml";

            var dashboardX = new DevExpress.DashboardCommon.Dashboard();
            XDocument doc = null;

            // If the XML does not exist, doc stays null and no data source is reverted, but the
            // list and schedule below are still saved.
            if (System.IO.File.Exists(vpathx))
            {
                doc = XDocument.Load(vpathx);
            }

            string vmenssio_temp = mensoff;

            string path_upar = mpath("") + "/" + modulo + "/TXTs/config_" + aba + ".ini";
            path_upar = path_upar.Replace("/", "/");

            UserSpecificDataSourceStorage storage = new UserSpecificDataSourceStorage(Directory.GetCurrentDirectory() + '/' + lempresa + "/intranet/" + modulo + "/DashboardWeb", lempresa, xlogin, modulo, Session("dashboardid"), "", Session("adm"));
            var dashboard = storage.LoadObjDashboard(aba);

            foreach (DevExpress.DashboardCommon.IDashboardDataSource m in dashboard.DataSources)
            {
                // Contains tests a substring of the whole list string, so a name such as "vendas"
                // counts as listed when the list holds "vendas2" and is not reverted.
                if (!vmenssio_temp.Contains(m.Name))
                {
                    try
                    {
                        if (doc != null)
                        {
                            // Elements without a DataSource attribute (a group or tab) match
                            // nothing.
                            var dashboardElements = doc.Descendants("Dashboard")
                                                    .Descendants("Items")
                                                    .Elements()
                                                    .Where(d => (string)d.Attribute("DataSource") == m.Name + "_offline");
                            if (dashboardElements != null)
                            {
                                bool nessa = false;
                                // nnova is the name the items go back to, read from the company's
                                // config ini under module_tab_source_offline; when it is blank
                                // nothing is deleted or rewritten for this source.
                                string nnova = Strings.Trim(rread(mpath("") + "/TXTs/config_" + lempresa + ".ini", modulo + "_" + aba + "_" + m.Name + "_offline"));
                                if (!string.IsNullOrEmpty(nnova))
                                {
                                    // The cached extract and its JSON copy are removed; a failed
                                    // delete is logged and the revert goes on.
                                    var path_delete = mpath("") + "/" + modulo + "/intranet/" + aba + @"/dados_offline\" + m.Name + ".dat";
                                    try
                                    {
                                        if (System.IO.File.Exists(path_delete))
                                        {
                                            System.IO.File.Delete(path_delete);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        grava_log("erro ao excluir .dat: " + e.Message, path_delete);
                                    }

                                    var path_json = mpath("") + "/" + modulo + "/datasources/" + aba + "/" + m.Name + ".json";
                                    try
                                    {
                                        if (System.IO.File.Exists(path_json))
                                        {
                                            System.IO.File.Delete(path_json);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        grava_log("erro ao excluir .json: " + e.Message, path_json);
                                    }

                                    // Every item bound to source_offline is repointed to nnova.
                                    foreach (var element in dashboardElements)
                                    {
                                        if (!string.IsNullOrEmpty(nnova))
                                        {
                                            element.Attribute("DataSource").Value = nnova;
                                            nessa = true;
                                        }
                                    }
                                    // Children of Parameter elements whose DataSourceName is the
                                    // offline name are repointed as well.
                                    var dashboardElements2 = doc.Descendants("Dashboard")
                                                             .Descendants("Parameters")
                                                             .Descendants("Parameter")
                                                             .Elements()
                                                             .Where(d => (string)d.Attribute("DataSourceName") == m.Name + "_offline");

                                    if (dashboardElements2 != null)
                                    {
                                        path_upar = path_upar.Replace("/", "/");
                                        foreach (var element in dashboardElements2)
                                        {
                                            element.Attribute("DataSourceName").Value = nnova;
                                            nessa = true;
                                        }
                                    }
                                    // The XML is saved only when some element changed, and then
                                    // the config key that held nnova is written empty.
                                    if (nessa)
                                    {
                                        doc.Save(vpathx);
                                        wwrite(path_upar, modulo + "_" + aba + "_" + m.Name + "_offline", "", mpath("") + "/" + modulo + "/TXTs/" + aba);
                                    }
                                    // The saved file is reloaded through DevExpress so the now
                                    // unused "_offline" data source can be removed and written
                                    // back; any error here is ignored.
                                    try
                                    {
                                        dashboardX.LoadFromXml(vpathx);
                                        DevExpress.DashboardCommon.IDashboardDataSource itemToReturn = dashboardX.DataSources[m.Name + "_offline"];
                                        if (itemToReturn != null)
                                        {
                                            dashboardX.DataSources.Remove(m.Name + "_offline");
                                            dashboardX.SaveToXml(vpathx);
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure is logged per data source and the loop moves on to the next
                        // one.
                        grava_log("erro ao desfazer offline: " + e.Message, vpathx);
                    }
                }
            }

            // The new list is stored under the same module_tab_offline key that the GET action
            // reads.
            write(mpathr() + '/' + Session("lempresa") + '/' + "modulos.ini", Session("modulo") + "_" + aba + "_offline", mensoff, mpathr(), "", "");

            string RUTA = mpath("") + "/TXTs/" + Session("modulo") + "/config_job.ini";
            RUTA = RUTA.Replace("/", "/");

            // The schedule block runs when dhoras is non-empty or ahoras is numeric; both hour
            // values are written even if one is blank.
            if (dhoras != "" | Information.IsNumeric(ahoras))
            {
                wwrite(RUTA, aba + '_' + Session("modulo") + "_dhoras", dhoras, mpathr());
                wwrite(RUTA, aba + '_' + Session("modulo") + "_ahoras", ahoras, mpathr());

                var extractdir = mpath("") + "/" + modulo + "/intranet/" + aba + "/dados_offline";

                var chave = lempresa + '_' + modulo + '_' + aba;

                // The key is company_module_tab; the existing job is removed first, so a failed
                // parse below leaves the tab with no job.
                Hangfire.RecurringJob.RemoveIfExists(chave);

                try
                {
                    var gerajob = new gera_offline();
                    // dhoras is an hour of the day: Cron.Daily(3) fires at 03:00 local time; a
                    // non-numeric value makes Int32.Parse throw and the method return false.
                    if (dhoras != "")
                    {
                        var diahs1 = Int32.Parse(dhoras);
                        Hangfire.RecurringJob.AddOrUpdate(chave, "default", () => gera_offline.extractdatasourc(vpathx, mensoff, xlogin, aba, lempresa, modulo, mpathr(), extractdir), Hangfire.Cron.Daily(diahs1), new Hangfire.RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                    }
                    if (Information.IsNumeric(ahoras))
                    {
                        var diahs1 = Int32.Parse(ahoras);
                        Hangfire.RecurringJob.AddOrUpdate(chave, "default", () => gera_offline.extractdatasourc(vpathx, mensoff, xlogin, aba, lempresa, modulo, mpathr(), extractdir), "0 */" + diahs1 + " * * *", new Hangfire.RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                    }
                }
                catch (Exception)
                {
                    return Ok(new RespostaStatus<bool>(false));
                }
            }

            return Ok(new RespostaStatus<bool>(true));
        }

        /// <summary>
        /// Rejects null or empty names, "." and "..", any forward or back slash, and characters
        /// invalid in file names, so "vendas" passes and "a/b" fails.
        /// </summary>
        private static bool NomeAbaValido(string nome)
        {
            return !string.IsNullOrEmpty(nome)
                && nome != "." && nome != ".."
                && nome.IndexOfAny(new[] { '/', '\\' }) < 0
                && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }

    /// <summary>
    /// JSON body of salvar_aba; every field is a string, and the hour values are parsed only when
    /// the schedule is built.
    /// </summary>
    public class Iaba
    {
        public string ahoras { get; set; }
        public string dhoras { get; set; }
        public string aba { get; set; }
        public string loffline { get; set; }
    }
}
