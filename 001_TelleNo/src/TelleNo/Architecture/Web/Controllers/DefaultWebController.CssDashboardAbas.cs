/*
 * Serves dashboard display settings to the page through POST actions on a partial controller.
 * ObterTab reads a per-component .ini file from the dashboard's folder, after checking that the
 * path stays inside that folder. ObterCssFormacatacaoDashboard builds one CSS string from three
 * sources: the dashboard's section in formatacao.ini, the first matching aplicativos row, and the
 * current login's panel keys. Its helpers addsdashb and addsdashbTitleFilter write rule openers
 * into the shared StringBuilder, so the order of appends decides where each block starts and
 * closes. novaaba compares two per-login numeric values and returns "erro" or an empty string.
 */
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DashboardWeb;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.XtraReports.UI;
using ExcelDataReader;
using Docnet.Core;
using Docnet.Core.Models;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Properties;
using iText.Layout.Renderer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Server.IIS.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.IO.Compression;
using Microsoft.Extensions.Primitives;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController:BaseController
    {
        
        /// <summary>
        /// Returns the start page and tab width for one component. It also leaves tcolor,
        /// tcolorSelecionada and twidth in ViewBag. Every value falls back to empty when the file
        /// or the key is missing.
        /// </summary>
        [HttpPost]
        public TabProp ObterTab([FromBody] Prop dados)
        {
        TabProp objeto = new TabProp();
        // The ViewBag entries are reset to empty first, so a missing file or missing key still
        // leaves defined empty strings for the view.
        ViewBag.twidth = "";
        ViewBag.tcolor = "";
        ViewBag.tcolorSelecionada = "";
        string[] Linhas = null;
        // The folder comes from pathformat applied to the dashboard id, and the file name is the
        // component id plus ".ini". Both come from the request body.
        string rapath = pathformat(dados.dashboardId) ;                                           
        string rapasta = rapath;
        rapath = rapath+ "/"+ dados.componenteId +".ini";
        
        // The containment check runs before File.Exists. A component id such as "../x" resolves
        // outside rapasta and fails the check, so Linhas stays null and only empty values are
        // returned.
        if(ArquivoDentroDaPasta(rapasta, rapath) && System.IO.File.Exists(rapath) == true)
        {   
            Linhas = System.IO.File.ReadAllLines(rapath);

        } 
        // Linhas is null when either check fails, and then the TabProp keeps its default field
        // values.
        if(Linhas != null)
        {
            // Every key in this file is read from the section named dashboardId + "_" +
            // componenteId. For dashboard "d1" and component "c2" that section is "d1_c2".
            objeto.paginainicial = snull(rreadv1(Linhas,  dados.dashboardId +"_"+ dados.componenteId , "paginainicial",""),"");

            string wd = Strings.Trim(snull(rreadv1(Linhas,  dados.dashboardId +"_"+ dados.componenteId , "twidth",""),""));
            // twidth is copied to the returned object and to ViewBag only when the trimmed value
            // is non-empty. A blank entry leaves both at their earlier values.
            if(wd != "")
            {
                objeto.twidth = wd;
                ViewBag.twidth = wd;    
            }
            // The tab colours go only to ViewBag and are not part of the returned TabProp.
            ViewBag.tcolor = Strings.Trim(snull(rreadv1(Linhas,  dados.dashboardId +"_"+ dados.componenteId , "tcolor",""),""));
            ViewBag.tcolorSelecionada = Strings.Trim(snull(rreadv1(Linhas,  dados.dashboardId +"_"+ dados.componenteId , "tcolorSelecionada",""),""));
        }
            
        return (objeto);
        }

        /// <summary>
        /// Returns true only when arquivo, once resolved to a full path, lies under the full path
        /// of pasta. Both paths are normalised by Path.GetFullPath, so "." and ".." segments are
        /// removed before the comparison.
        /// </summary>
        private static bool ArquivoDentroDaPasta(string pasta, string arquivo)
        {
            // Trimming every trailing separator and then adding exactly one stops a sibling folder
            // from matching. For example, base "/data/d1/" does not prefix "/data/d10/x.ini", but
            // "/data/d1" would. A null or empty folder becomes the root "/".
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "/" : pasta)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A relative arquivo is resolved against the process's current directory. For example,
            // "/data/d1/../d2/x.ini" becomes "/data/d2/x.ini" and then fails against base
            // "/data/d1/".
            string fullPath = Path.GetFullPath(arquivo);
            // The comparison is ordinal, so it is case-sensitive even on file systems that are
            // not.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds CSS for the dashboard's title bar, background, side menu, item borders and
        /// shadows, and item visibility. It returns the whole stylesheet as one string, or null if
        /// any step throws.
        /// </summary>
        [HttpPost] 
        public string ObterCssFormacatacaoDashboard([FromBody] Prop Dados)
        {
            // ep records the last stage reached and is written to the log in the catch block, so a
            // failure can be traced to its section of the method.
            int ep = 0;
            try
            {

                // Settings are read from formatacao.ini in the intranet folder of the module held
                // in the session.
                string pIniDir = mpath("") + "/intranet/"+Session("modulo");
                pIniDir = pIniDir.Replace(@"/", @"/");
                string dashboardiD = Dados.dashboardId;
                insere_estat(dashboardiD);
                // The dashboard id is stored in ContextManager under "dashboardid" before any
                // setting is read.
                ContextManager.SetValue("dashboardid", dashboardiD);

                StringBuilder sb = new StringBuilder();

                // Obtendo Configurações do Arquivo para formatação do Dashboard
                string vppath = "";

                vppath = pIniDir+"/formatacao.ini";
                // A missing formatacao.ini gives an empty array rather than null, so every later
                // rreadv1 call gets its "" default and the method still returns base CSS.
                string[] Linhas = (System.IO.File.Exists(vppath)) ? System.IO.File.ReadAllLines(vppath) : new string[]{};

                // All of these keys are read from the section named by the dashboard id and
                // trimmed. An absent key yields an empty string, and each empty value later skips
                // its CSS rule.
                string leftwidth = Strings.Trim(rreadv1(Linhas, dashboardiD, "leftwidth", ""));
                string dashboardTitleFontColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-color", ""));
                string dashboardTitleFontSize = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-size", ""));
                string dashboardTitleFontItalic = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-italic", ""));
                string dashboardTitleFontBold = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-bold", ""));
                string dashboardTitleFontUnderline = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-underline", ""));
                string dashboardColorBackground = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-color-background", ""));
                string dashboardTitleFontColorBackground = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-font-color-background", ""));
                string modoimagebackground = Strings.Trim(rreadv1(Linhas, dashboardiD, "modo-image-background", ""));
                ep = 2;
                string dashboardImagebackground = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-image-background", ""));
                string dashboardMenuLeftBackgroundTransparency = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-left-background-transparency", ""));
                string dashboardTitleIconColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-title-icon-color", ""));
                string dashboardMenuColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-color", ""));
                string dashboardMenuIconColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-icon-color", ""));
                string dashboardMenuTextColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-text-color", ""));
                string dashboardMenuTextDashColor = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-text-dash-color", ""));
                string dashboardMenuTextDashColorMobile = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menu-text-dash-color-mobile", ""));
                string dashboardMenuTextAlign = Strings.Trim(rreadv1(Linhas, dashboardiD, "dashboard-menutext-align", ""));

                string paletaoriginal = cread(mpathr() + "/config.ini", "paletaoriginal", "", 0);
                ep = 3;
                // Obtendo Voltar Layout Classico
                string sqla = "Select * from aplicativos where empresa = '" + ("" + Session("lempresa")).Replace("'", "''") + "'";
                sqla += " and modulo='"+("" + Session("modulo")).Replace("'", "''")+"'";
                DataTable dt4 = ExecutaSQLDataTable(sqla, fconexaoap(),"sqlite");
                string voltarlayoutclassicoglobal = "";
                string aplicarnovolayoutporjeto = "";
                string bordaradius = "";
                string boxshadow = "";
                if (dt4 != null)
                {
                    // Only the first row is read when several aplicativos rows match. With no
                    // rows, all four layout values stay empty, and the new-layout branch below
                    // then applies its defaults.
                    if (dt4.Rows.Count > 0)
                    {
                        voltarlayoutclassicoglobal = snull(dt4.Rows[0]["lVoltarLayoutModoClassicoGlobal"].ToString(), "");
                        ViewBag.voltarformatacao = snull(dt4.Rows[0]["voltarformatacao"].ToString(), "");
                        aplicarnovolayoutporjeto = snull(dt4.Rows[0]["lAplicarNovoLayoutProjeto"].ToString(), "");
                        bordaradius = snull(dt4.Rows[0]["BorderRadius"].ToString(), "");
                        boxshadow = snull(dt4.Rows[0]["BoxShadow"].ToString(), "");
                    }
                }

                // This is true only when no background colour is configured and
                // DashboardAppearanceDefaults.UsesBorderlessAppearance accepts the box-shadow
                // value. In that case a white background is filled in, and it then flows into both
                // background rules below.
                if ((!String.IsNullOrEmpty(dashboardColorBackground)) == false &&
                    DashboardAppearanceDefaults.UsesBorderlessAppearance(boxshadow))
                {
                    dashboardColorBackground = "#FFFFFF";
                }

                if (!String.IsNullOrEmpty(dashboardTitleFontColor))
                {   
                    // addsdashb writes the title-toolbar selector only while sb is empty. The
                    // first title property opens the block, and every later one adds its
                    // declaration into that same block.
                    addsdashb(sb); 
                    sb.AppendFormat("color:{0} !important;", dashboardTitleFontColor);
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontSize))
                {   
                    addsdashb(sb); 
                    sb.AppendFormat("font-size:{0}px !important;", dashboardTitleFontSize);
               }
                
                ep = 4;  

                // bool.Parse accepts only "true" or "false" in any case. Any other non-empty
                // value, such as "1", throws, and the catch then makes the whole method return
                // null.
                if (!String.IsNullOrEmpty(dashboardTitleFontItalic) && bool.Parse(dashboardTitleFontItalic))
                {   
                    addsdashb(sb); 
                    sb.AppendFormat("font-style:{0} !important;", "italic");
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontBold) && bool.Parse(dashboardTitleFontBold))
                {   
                    addsdashb(sb); 
                    sb.AppendFormat("font-weight:{0} !important;", "bold");
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontUnderline) && bool.Parse(dashboardTitleFontUnderline))
                {   
                    addsdashb(sb); 
                    sb.AppendFormat("text-decoration:{0} !important;", "underline");
               }

                // Nothing has been written before the title properties, so a non-empty builder
                // here means addsdashb opened a block that is still open. The brace closes it, and
                // no brace is added when no title property was set.
                if (sb.Length > 0)
                {
                    sb.Append("}");
                }

                // The filter-text rules differ from the title block: addsdashbTitleFilter appends
                // its opener every time it is called. Each property therefore gets its own
                // complete rule with its own closing brace.
                if (!String.IsNullOrEmpty(dashboardTitleFontColor))
                {   
                    addsdashbTitleFilter(sb); 
                    sb.AppendFormat("color:{0} !important;", dashboardTitleFontColor);
                    sb.Append("}");
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontSize))
                {   
                    addsdashbTitleFilter(sb); 
                    sb.AppendFormat("font-size:{0}px !important;", dashboardTitleFontSize);
                    sb.Append("}");
               }
                ep=53;  
                if (!String.IsNullOrEmpty(dashboardTitleFontItalic) && bool.Parse(dashboardTitleFontItalic))
                {   
                    addsdashbTitleFilter(sb); 
                    sb.AppendFormat("font-style:{0} !important;", "italic");
                    sb.Append("}");
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontBold) && bool.Parse(dashboardTitleFontBold))
                {   
                    addsdashbTitleFilter(sb); 
                    sb.AppendFormat("font-weight:{0} !important;", "bold");
                    sb.Append("}");
               }
                if (!String.IsNullOrEmpty(dashboardTitleFontUnderline) && bool.Parse(dashboardTitleFontUnderline))
                {   
                    addsdashbTitleFilter(sb); 
                    sb.AppendFormat("text-decoration:{0} !important;", "underline");
                    sb.Append("}");
                }
                // Italic titles also get 5px of right padding on the title toolbar's inner div.
                if (!String.IsNullOrEmpty(dashboardTitleFontItalic) && bool.Parse(dashboardTitleFontItalic))
                {   
                    sb.Append(".dx-dashboard-title-toolbar .dx-item-content.dx-toolbar-item-content div {");
                    sb.AppendFormat("padding-right:5px !important;");
                    sb.Append("}");
               }
                ep = 6;
                if (!String.IsNullOrEmpty(dashboardTitleFontColorBackground))
                {   
                    sb.Append(".dx-dashboard-title-toolbar {");
                    sb.AppendFormat("background-color:{0} !important;", dashboardTitleFontColorBackground);
                    sb.Append("}");
                }

                // The title icon colour is written twice, once for the title toolbar's after-area
                // buttons and once for the caption toolbar's buttons. Both colour and fill are set
                // because the icons are SVG.
                if (!String.IsNullOrEmpty(dashboardTitleIconColor))
                {   
                    sb.Append(".dx-dashboard-title-toolbar .dx-toolbar-after .dx-button svg {");
                    sb.AppendFormat("color:{0} !important;", dashboardTitleIconColor);
                    sb.AppendFormat("fill:{0} !important;", dashboardTitleIconColor);
                    sb.Append("}");
                }
                if (!String.IsNullOrEmpty(dashboardTitleIconColor))
                {   
                    sb.Append(".dx-dashboard-caption-toolbar .dx-button svg {");
                    sb.AppendFormat("color:{0} !important;", dashboardTitleIconColor);
                    sb.AppendFormat("fill:{0} !important;", dashboardTitleIconColor);
                    sb.Append("}");
                }

                bool aplicarbackground = false;
                bool aplicarbackgroundimage = false;
                if (!String.IsNullOrEmpty(dashboardColorBackground))
                {
                    aplicarbackground = true;
                }

                if (!String.IsNullOrEmpty(dashboardImagebackground))
                {
                    aplicarbackgroundimage = true;
                }
                ep=7;  
                if (aplicarbackground || aplicarbackgroundimage)
                {
                    // The mode value chooses the element that carries the background. An empty,
                    // "default" or "undefined" mode targets .dx-dashboard-control. Any other value
                    // targets the dashboard-docking-layout element.
                    if (modoimagebackground == "" || modoimagebackground == "default" || modoimagebackground == "undefined")
                    {
                        sb.Append(".dx-dashboard-control {");
                    }
                    else
                    {
                        sb.Append("dashboard-docking-layout {");
                    }

                    if (aplicarbackground)
                    {
                        sb.AppendFormat("background-color:{0} !important;", dashboardColorBackground);
                    }
                    if (aplicarbackgroundimage)
                    {
                        // The image name from the settings is served from /images/. For example,
                        // "fundo.png" becomes url(/images/fundo.png).
                        string filename = "/images/" + dashboardImagebackground;

                        // In the default mode the image is fixed to the viewport. In the other
                        // mode it scrolls with the element. Both stretch the image to 100% by
                        // 100%.
                        if (modoimagebackground == "" || modoimagebackground == "default" || modoimagebackground == "undefined")
                        {
                                sb.AppendFormat("background: url({0}) no-repeat fixed !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", filename);
                        }
                        else
                        {
                                sb.AppendFormat("background: url({0}) no-repeat !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", filename);
                        }

                    }
                    sb.Append("}");
                }
                // The chat root inside the dashboard control gets the same background colour,
                // including the white filled in above.
                if (!String.IsNullOrEmpty(dashboardColorBackground))
                {   
                    sb.Append(".dx-dashboard-control .ia-chat-root {");
                    sb.AppendFormat("background-color:{0} !important;", dashboardColorBackground);
                    sb.Append("}");
                }
                // Any non-empty value other than the exact lower-case "false" makes the side menu
                // transparent.
                if (!String.IsNullOrEmpty(dashboardMenuLeftBackgroundTransparency) && dashboardMenuLeftBackgroundTransparency != "false")
                {   
                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable {");
                    sb.AppendFormat("background-color:{0} !important;","transparent");
                    sb.Append("}");
                }
                // This rule is appended after the transparency rule, so when both are set the menu
                // colour is written last. The same colour also draws the border under the popup
                // title.
                if (!String.IsNullOrEmpty(dashboardMenuColor))
                {   
                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable {");
                    sb.AppendFormat("background-color:{0} !important;", dashboardMenuColor);
                    sb.Append("}");

                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable .dx-popup-title {");
                    sb.AppendFormat("border-bottom: 1px solid {0} !important;", dashboardMenuColor);
                    sb.Append("}");
               }
                ep=8;
                // The menu icon colour comes from its own key first and falls back to the title
                // icon colour. When neither key is set, no .iconMenu rule is written.
                if (!String.IsNullOrEmpty(dashboardMenuIconColor))
                {   
                    sb.Append(".iconMenu {");
                    sb.AppendFormat("color:{0} !important;", dashboardMenuIconColor);
                    sb.AppendFormat("fill:{0} !important;", dashboardMenuIconColor);
                    sb.Append("}");
               }
                else if (!String.IsNullOrEmpty(dashboardTitleIconColor))
                {   
                    sb.Append(".iconMenu {");
                    sb.AppendFormat("color:{0} !important;", dashboardTitleIconColor);
                    sb.AppendFormat("fill:{0} !important;", dashboardTitleIconColor);
                    sb.Append("}");
               }    
               // A #333 text colour for the menu list items is written on every call, whether or
               // not the colour keys below are set.
               sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable .dx-scrollable-native .dx-item.dx-list-item {");
               sb.AppendFormat("color:{0} !important;", "#333");
               sb.Append("}");

                if (!String.IsNullOrEmpty(dashboardMenuTextDashColor))
                {   
                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable .dx-item.dx-list-item {");
                    sb.AppendFormat("color:{0} !important;", dashboardMenuTextDashColor);
                    sb.Append("}");
               }    
                if (!String.IsNullOrEmpty(dashboardMenuTextDashColorMobile))
                {   
                    // Despite its key name, this value sets the background colour of minimised
                    // dashboard previews in the dashboard list.
                    sb.Append(".dx-dashboard-dashboard-list .dx-scrollview-content .dx-dashboard-preview.dx-dashboard-minimized {");
                    sb.AppendFormat("background-color:{0} !important;", dashboardMenuTextDashColorMobile);
                    sb.Append("}");
               }    
                // The menu text colour also colours the action toolbar's back button and its SVG
                // icons.
                if (!String.IsNullOrEmpty(dashboardMenuTextColor))
                {   
                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable .dx-item-content.dx-toolbar-item-content {");
                    sb.AppendFormat("color:{0} !important;", dashboardMenuTextColor);
                    sb.Append("}");

                    sb.Append(".dx-dashboard-action-toolbar .dx-dashboard-back-button {");
                    sb.AppendFormat("color:{0} !important;", dashboardMenuTextColor);
                    sb.Append("}");

                    sb.Append(".dx-dashboard-action-toolbar .dx-dashboard-flex-parent svg {");
                    sb.AppendFormat("color:{0} !important;", dashboardMenuTextColor);
                    sb.Append("}");
               }
            ep=9;
                // The toolbar-before area is widened to 100% so that the configured text-align has
                // room to take effect.
                if (!String.IsNullOrEmpty(dashboardMenuTextAlign))
                {
                    
                    sb.Append(".dx-dashboard-panel-extension .dx-overlay-content.dx-popup-normal.dx-resizable .dx-toolbar-before {");
                    sb.AppendFormat("width:100% !important;");
                    sb.AppendFormat("text-align:{0} !important;", dashboardMenuTextAlign);
                    sb.Append("}");
               }

                // The bordered layout is applied in two cases: the global classic flag is empty,
                // "nao" or "false", or the project flag is "sim" or "true". A project "sim"
                // therefore overrides a global classic setting.
                if (voltarlayoutclassicoglobal == string.Empty || voltarlayoutclassicoglobal == "nao" || voltarlayoutclassicoglobal == "false" || aplicarnovolayoutporjeto == "sim" || aplicarnovolayoutporjeto == "true")
                {
                    // The layout items and the chat root get the configured radius, or 10px when
                    // the aplicativos column is empty.
                    if (!String.IsNullOrEmpty(bordaradius))
                    {
                        sb.Append("[data-layout-item-name] {");
                        sb.AppendFormat("border-radius:{0} !important;", bordaradius);
                        sb.Append("}");

                        sb.Append(".dx-dashboard-control .ia-chat-root {");
                        sb.AppendFormat("border-radius:{0} !important;", bordaradius);
                        sb.Append("}");
                    }
                    else
                    {
                        sb.Append("[data-layout-item-name] {");
                        sb.AppendFormat("border-radius:{0} !important;", "10px");
                        sb.Append("}");

                        sb.Append(".dx-dashboard-control .ia-chat-root {");
                        sb.AppendFormat("border-radius:{0} !important;", "10px");
                        sb.Append("}");
                    }

                    // The configured shadow is used as written. An empty column falls back to the
                    // fixed soft shadow below.
                    if (!String.IsNullOrEmpty(boxshadow))
                    {
                        sb.Append("[data-layout-item-name] {");
                        sb.AppendFormat("box-shadow:{0} !important;", boxshadow);
                        sb.Append("}");

                        sb.Append(".dx-dashboard-control .ia-chat-root {");
                        sb.AppendFormat("box-shadow:{0} !important;", boxshadow);
                        sb.Append("}");
                    }
                    else
                    {
                        sb.Append("[data-layout-item-name] {");
                        sb.AppendFormat("box-shadow:{0} !important;", "rgba(23, 37, 63, 0.08) 0 10px 30px");
                        sb.Append("}");

                        sb.Append(".dx-dashboard-control .ia-chat-root {");
                        sb.AppendFormat("box-shadow:{0} !important;", "rgba(23, 37, 63, 0.08) 0 10px 30px");
                        sb.Append("}");
                    }
                }


                // Obtendo Painel Atual
                ep = 10;
                // The current panel is read from a key that ends in the session login. That panel
                // name then builds the key for the list of components to show.
                string painel_atual = Strings.Trim(rreadv1(Linhas, dashboardiD, "painel_atual_" + Session("login"), ""));
                // The list holds entries separated by "|", and only the text before the first
                // comma of each entry is used. A missing key splits into a single empty entry,
                // which is skipped.
                string[] compmostrar = Strings.Trim(rreadv1(Linhas, dashboardiD, "componentes_mostrar_" + Session("login") +"_"+ painel_atual, "")).Split("|");
                StringBuilder sbcompmostrardashboards = new StringBuilder();
                foreach (var cm in compmostrar)
                {
                    if (!string.IsNullOrEmpty(cm))
                    {
                        string[] dadoscompmostrar = cm.Split(",");
                        // The first name is written without a leading comma. For
                        // "grid1,a|chart2,b" the result is
                        // [data-layout-item-name='grid1'],[data-layout-item-name='chart2'].
                        if (string.IsNullOrEmpty(sbcompmostrardashboards.ToString()))
                        {
                            sbcompmostrardashboards.Append("[data-layout-item-name='"+dadoscompmostrar[0]+"']");    
                        }
                        else
                        {
                            sbcompmostrardashboards.Append(",[data-layout-item-name='"+dadoscompmostrar[0]+"']");    
                        }    
                    }
                    
                }
                ep = 11;
                // When at least one name was collected, every layout item not in the list is
                // hidden with :not(...). When none was collected, every item is forced to display
                // block, so all components are shown.
                if (!(string.IsNullOrEmpty(sbcompmostrardashboards.ToString())))
                {
                    sb.Append("[data-layout-item-name]:not(" + sbcompmostrardashboards.ToString() + ") {");
                    sb.AppendFormat("display:{0} !important;", "none");
                    sb.Append("}");
                }
                else
                {
                    sb.Append("[data-layout-item-name] {");
                    sb.AppendFormat("display:{0} !important;", "block");
                    sb.Append("}");
                }
                    
                return sb.ToString();
            } catch (Exception ex) {
                grava_log("Erro obtercssformatacaodashboard",ep.ToString(),ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Opens the shared title-toolbar rule only when the builder is still empty. On a builder
        /// that already has text it appends nothing, which is what lets several properties share
        /// one block.
        /// </summary>
        public StringBuilder addsdashb(StringBuilder stringBuilder)
        {
            if (stringBuilder.Length == 0)
            {
                stringBuilder.Append(".dx-dashboard-title-toolbar .dx-item-content.dx-toolbar-item-content {");
            }

            return null;
        }
        /// <summary>
        /// Appends the filter-text opener on every call, so each caller must append its own closing
        /// brace.
        /// </summary>
        public StringBuilder addsdashbTitleFilter(StringBuilder stringBuilder)
        {

                stringBuilder.Append(".dx-dashboard-title-toolbar .dx-item-content .filter-text {");

            return null;
        }
        /// <summary>
        /// Writes a component-scoped toolbar rule opener and returns the builder, but only on an
        /// empty builder. Otherwise it appends nothing and returns null.
        /// </summary>
        public StringBuilder adds(StringBuilder stringBuilder, string componenteId)
        {
            if (stringBuilder.Length == 0)
            {
                stringBuilder.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
                return stringBuilder;
            }

            return null;
        }
        /// <summary>
        /// Same as adds but leaves out the opening brace, so the caller can extend the selector
        /// before opening the block.
        /// </summary>
        public StringBuilder adds1(StringBuilder stringBuilder, string componenteId)
        {
            if (stringBuilder.Length == 0)
            {
                stringBuilder.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content ");
                return stringBuilder;
            }

            return null;
        }
        
        
        /// <summary>
        /// Returns "erro" when the two per-login values read through readu are both numeric and
        /// ulimpain is at least lpaineis. Otherwise it returns an empty string.
        /// </summary>
        [HttpPost]
        public string novaaba()
        {
        string s = readu("lpaineis",Session("login"));
        // If either value is not numeric, the comparison is skipped and the result is "". For
        // example, s "3" with u "3" gives "erro", while u "2" gives "".
        if(Information.IsNumeric(s))
        {
        string u = readu("ulimpain",Session("login"));
        if(Information.IsNumeric(u))
        {
        if(int.Parse(u) >= int.Parse(s))
        {
        return "erro";
        }
        }
        }
        return "";	
        }
    }
}
