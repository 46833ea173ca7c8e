/*
 * Loads a saved dashboard layout from XML and applies per-item formatting read from .ini and memo
 * files, passing the results to the view through ViewBag. Each dashboard item is checked for a
 * note file, tab settings, grid line height and auto-scroll settings, and a palette for choropleth
 * maps. Field-to-caption pairs come from one SQL data source whose name is read from modulos.ini,
 * and its queries run only once per call. The caller's lists collect grid rules and caption pairs,
 * and both are serialized to JSON at the end even when the layout file is missing. The ref counter
 * and the callback report progress.
 */
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.Sql;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        private void CarregarFormatacoesDashboard(Dashboard dashboard, string vpathx, string dashboardCurrentId, string vempresa, List<ItemCus> itemsList, List<Itemdepara> itemsListd, ref int posic, Action<string> checkpoint)
        {
            // When the layout file is missing, no item is processed, but the lists passed in are
            // still serialized at the end.
            if (System.IO.File.Exists(vpathx))
            {
                dashboard.LoadFromXml(vpathx);

                // Sets the oconverter flag once any data source is an object data source; the cast
                // result itself is not used afterwards.
                for (int x = 0; x <= dashboard.DataSources.Count - 1; x++)
                {
                    if (dashboard.DataSources[x] is DashboardObjectDataSource)
                    {
                        DashboardObjectDataSource objectSource = (DashboardObjectDataSource)dashboard.DataSources[x];
                        ViewBag.oconverter = "True";
                    }
                }

                // posic is passed by ref, so the caller can read the last checkpoint reached if a
                // later step throws.
                posic = 72; checkpoint("checkpoint-72");

                bool captionsLoaded = false;
                foreach (DashboardItem item in dashboard.Items)
                {
                    string[] strings = null;
                    string vpathc = pathformat(dashboardCurrentId);
                    string vpathfi = vpathc + "/" + item.ComponentName + "_info.memo";
                    vpathc = vpathc + "/" + item.ComponentName + ".ini";
                    // The note file lives in a company and module folder that differs from the
                    // folder used for the .ini file.
                    string vpathcedit = mpathr() + "/" + vempresa + "/intranet/" + modulo + "/formatacoes/" + dashboardCurrentId + "/" + item.ComponentName + "_info.memo";
                    if (System.IO.File.Exists(vpathcedit))
                    {
                        string vpathtempnote = "";
                        try
                        {
                            using (StreamReader file = new StreamReader(vpathcedit, false))
                            {
                                int counter2 = 0;
                                // counter2 stays 0, so every iteration reads a line and
                                // vpathtempnote ends up holding the file's last line.
                                while (file.Peek() != -1)
                                {
                                    if (counter2 == 0)
                                    { vpathtempnote = file.ReadLine(); }
                                }
                            }
                        }
                        catch { }
                        if (!string.IsNullOrEmpty(vpathtempnote.Trim()))
                        {
                            // tbi builds a comma-terminated list of component names whose note has
                            // non-blank text, e.g. "grid1,chart2,".
                            ViewBag.tbi = ViewBag.tbi + item.ComponentName + ",";
                        }
                    }
                    if (System.IO.File.Exists(vpathc))
                    {
                        // The .ini lines are read once per item and then searched with a key
                        // formed from the dashboard id and component name, e.g.
                        // "dash1_tabContainer1".
                        strings = System.IO.File.ReadAllLines(vpathc);
                        if (item is TabContainerDashboardItem pproriedade)
                        {
                            Prop vprop = new Prop();
                            vprop.componenteId = item.ComponentName;
                            vprop.dashboardId = dashboardCurrentId;
                            ObterTab(vprop);
                            string vtw = Strings.Trim(snull(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "twidth", ""), ""));
                            // twidth is overwritten only by a non-empty value, so with several tab
                            // containers the last one that sets it wins.
                            if (vtw != "")
                            {
                                ViewBag.twidth = vtw;
                            }
                        }
                        posic = 73; checkpoint("checkpoint-73");
                        if (item is TabContainerDashboardItem && strings != null)
                        {
                            // Both tab colours are assigned even when empty, so the last tab
                            // container processed decides their values.
                            ViewBag.tcolor = Strings.Trim(snull(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "tcolor", ""), ""));
                            ViewBag.tcolorSelecionada = Strings.Trim(snull(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "tcolorSelecionada", ""), ""));
                        }
                        if (item is GridDashboardItem GGPg)
                        {
                            string lHeight = snull(Strings.Trim(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "lineheight", "")), "");
                            if (lHeight != "")
                            {
                                // The line height is sent to the client as an ItemCus entry tagged
                                // "lineheight" inside the JsonData list.
                                var item1 = new ItemCus { Name = item.ComponentName, Condition = lHeight, funcao = "lineheight" };
                                itemsList.Add(item1);
                            }
                            if (strings != null)
                            {
                                string vtscroll = Strings.Trim(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "tempo-rolagem-scroll-grid", ""));
                                string vprodizio = Strings.Trim(rreadv1(strings, dashboardCurrentId + "_" + item.ComponentName, "rodizio-scroll-grid", ""));
                                // Entries are comma-separated and each has the form
                                // scrollTime|rotation|componentName, e.g. "5|1|grid1"; empty
                                // settings still produce an entry such as "||grid1".
                                if (ViewBag.gridrodizio != "")
                                {
                                    ViewBag.gridrodizio = ViewBag.gridrodizio + ",";
                                }

                                ViewBag.gridrodizio = ViewBag.gridrodizio + vtscroll + "|" + vprodizio + "|" + item.ComponentName;
                            }
                        }
                    }
                    posic = 74; checkpoint("checkpoint-74");
                    // The key is built only from session values and does not depend on the current
                    // item, so every iteration reads the same caption source name.
                    string filepathm = Session("lempresa") + "_" + Session("modulo") + "_" + Session("dashboardid") + "_dashbtitulo";
                    string filepathm1 = Strings.Trim(read(mpathr() + "/" + Session("lempresa") + "/modulos.ini", filepathm, "", null, 0, null));
                    // captionsLoaded makes the queries run at most once per call, on the first
                    // item for which the name is found.
                    if (!captionsLoaded && !string.IsNullOrEmpty(filepathm1))
                    {
                        captionsLoaded = true;
                        foreach (IDashboardDataSource it in dashboard.DataSources)
                        {
                            if (it is DashboardSqlDataSource _ic)
                            {
                                if (_ic.Name == filepathm1)
                                {
                                    // The registered connection for the data source's connection
                                    // name is looked up and rewritten into a provider-prefixed
                                    // string for ExecutaSQLDataTable.
                                    string dConn = reg_con(_ic.ConnectionName);
                                    if (!string.IsNullOrEmpty(dConn))
                                    {
                                        // InStr is 1-based and returns 0 when not found. For
                                        // "XpoProvider=MSSqlServer;data source=x", mze is 1, the
                                        // ';' is at 24, and Mid from 25 keeps "data source=x". If
                                        // no ';' follows, mze1 is 0 and Mid from 1 keeps the whole
                                        // string.
                                        Int32 mze = Strings.InStr(Strings.LCase(dConn), "xpoprovider=", CompareMethod.Binary);
                                        if (mze > 0)
                                        {
                                            Int32 mze1 = Strings.InStr(mze + 1, dConn, ";", CompareMethod.Binary);
                                            dConn = Strings.Mid(dConn, mze1 + 1);
                                        }
                                        // Each of the three checks runs independently, and each
                                        // one that matches the lowercased string prepends its own
                                        // Provider prefix.
                                        if (Strings.InStr(Strings.LCase(dConn), "mysql", CompareMethod.Binary) > 0)
                                        {
                                            dConn = "Provider=MySQL;" + dConn;
                                        }
                                        if (Strings.InStr(Strings.LCase(dConn), "postgre", CompareMethod.Binary) > 0)
                                        {
                                            dConn = "Provider=PostgreSQL;" + dConn;
                                        }
                                        if (Strings.InStr(Strings.LCase(dConn), "sqlite", CompareMethod.Binary) > 0)
                                        {
                                            dConn = "Provider=SQLite;" + dConn;
                                        }
                                        // Only custom SQL queries are executed; any other query
                                        // type in the data source is skipped.
                                        foreach (SqlQuery query_ in _ic.Queries)
                                        {
                                            if (query_ is CustomSqlQuery customSql)
                                            {
                                                string sql = customSql.Sql;
                                                DataTable vdt = ExecutaSQLDataTable(sql, dConn, Session("tipo"), "", "", 0, null, "", false);
                                                if (vdt != null)
                                                {

                                                    // Column 0 of each row becomes the field name and
                                                    // column 1 its caption. Null cells become empty
                                                    // strings, and every row is appended, duplicates
                                                    // included.
                                                    for (int j = 0; j <= vdt.Rows.Count - 1; j++)
                                                    {
                                                        Itemdepara item1 = new Itemdepara();
                                                        item1.campo = snull(vdt.Rows[j][0], "").Trim();
                                                        item1.caption = snull(vdt.Rows[j][1], "").Trim();
                                                        itemsListd.Add(item1);
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                    posic = 75; checkpoint("checkpoint-75");
                    // abrirmarcadocomp is only ever reassigned the value it already holds here.
                    if (ViewBag.abrirmarcadocomp != "")
                    {
                        if (ViewBag.abrirmarcadocomp == item.ComponentName)
                        {
                            ViewBag.abrirmarcadocomp = item.ComponentName;
                        }
                    }
                    posic = 8; checkpoint("checkpoint-8");
                    if (item is ChoroplethMapDashboardItem map && map.Maps.Count > 0 && map.Maps[0] is ValueMap)
                    {

                        // Only the first map of the item is styled, and only when it is a
                        // ValueMap.
                        var vmc = (ValueMap)map.Maps[0];
                        // Range stops of the scale are not treated as percentages.
                        var paleta = new CustomPalette();
                        CustomScale mScale = new CustomScale();

                        List<Color> colors = new List<Color>();

                        mScale.IsPercent = false;
                        string vpath1 = mpath("");
                        string vpath = vpath1 + "/TXTs/" + Session("modulo");
                        // The module's palette file supplies only the palette name; the colours
                        // come from the shared config_dashboard.ini.
                        string palecolor = rread1(vpath + "/paleta_do_projeto.ini", string.Empty, "paletas_cores", "");
                        if (!string.IsNullOrEmpty(palecolor))
                        {
                            List<Color> vcores = new List<Color>();
                            string vpixx = mpathr() + "/TXTs";
                            string vpansal = Strings.Trim(rread1(vpixx + "/config_dashboard.ini", string.Empty, "paletas_cores", ""));
                            // The setting is a "|"-separated list of entries shaped
                            // "name!colour-colour-...", and an entry is used when its trimmed name
                            // equals the chosen palette.
                            string[] vansal = vpansal.Split("|");
                            foreach (string vansall in vansal)
                            {
                                if (vansall != string.Empty)
                                {
                                    string vansalll = vansall.Split("!")[0];
                                    if (Strings.Trim(vansalll) == Strings.Trim(palecolor))
                                    {
                                        string[] cores = vansall.Split("!")[1].Split("-");
                                        for (int m1 = 0; m1 <= cores.Length - 1; m1++)
                                        {
                                            Color cor1 = new Color();
                                            // Colours without "rgb" go through
                                            // ColorTranslator.FromHtml, e.g. "#FF0000". Otherwise
                                            // the first three integers are taken, so "rgb(10, 20,
                                            // 30)" gives R=10, G=20, B=30, and any fourth number
                                            // is ignored.
                                            if (Strings.InStr(cores[m1], "rgb", CompareMethod.Binary) == 0)
                                            {
                                                cor1 = ColorTranslator.FromHtml(cores[m1]);
                                            }
                                            else
                                            {
                                                var vint = Regex.Matches(cores[m1], @"\d+");
                                                int vr = Convert.ToInt32(vint[0].ToString());
                                                int vg = Convert.ToInt32(vint[1].ToString());
                                                int vb = Convert.ToInt32(vint[2].ToString());
                                                cor1 = Color.FromArgb(vr, vg, vb);
                                            }
                                            vcores.Add(cor1);
                                            colors.Add(cor1);
                                        }
                                    }
                                }
                            }
                        }
                        // If no palette name is set or none matches, the map still gets an empty
                        // custom palette and the custom scale.
                        paleta.Colors.AddRange(colors);
                        vmc.Palette = paleta;
                        vmc.Scale = mScale;
                    }
                }
            }
            // Both lists include entries already present when the caller passed them in, plus
            // everything added above.
            ViewBag.JsonData = JsonSerializer.Serialize(itemsList);
            ViewBag.JsonDatadepara = JsonSerializer.Serialize(itemsListd);
        }
    }
}
