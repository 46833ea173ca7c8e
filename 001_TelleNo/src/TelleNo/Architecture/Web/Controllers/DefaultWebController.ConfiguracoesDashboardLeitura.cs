/*
 * Serves the dashboard screen's reads of its settings from INI files under the company's module
 * folder, plus a JSON store of custom menu icons. Most actions take a request body with a base
 * path and a dashboard id, append /intranet/ and the session module, and read keys from
 * formatacao.ini, dashboard_ordem.ini, paramConexao.ini or per-component INI files. Where a
 * component file exists, each field is read from it first and falls back to formatacao.ini. The
 * two ordering actions list the XML files in DashboardWeb, place them by the numbers in
 * dashboard_ordem.ini and read each title from the XML. Saving and reading icons share one folder
 * rule, PastaDentroDaBase, and failures mostly become null, empty strings or a success=false JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System.IO;
using Newtonsoft.Json;
using System.Xml;
using System.Web;
using System.Collections.Specialized;
using System.Xml.Schema;
using System.Data.SQLite;
using Microsoft.AspNetCore.Mvc.Rendering;
using BIWebIA;
using Microsoft.Data.Sqlite;
using System.Text;
using RestSharp;
using Microsoft.VisualBasic;
using static System.Collections.Specialized.BitVector32;
using Microsoft.IdentityModel.Tokens;
using System.Data;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Builds one Configuracao from the dashboard's section of the module's formatacao.ini,
        /// plus dashboard_ordem.ini, config.ini, the FieldFormats table and an optional
        /// _infodash.memo file. Most text values are trimmed, and a missing file or key yields an
        /// empty string through the "" defaults. Any exception outside the memo step is logged, and
        /// the action then returns null rather than a partial object.
        /// </summary>
        [HttpPost]
		public Configuracao ObtenhaConfiguracoesDashboard([FromBody] Prop dados)
		{
            try
            {
              
                string path = dados.path;
				string dashboard = dados.dashboard;
                
                // The module folder comes from the session, not the request, so the same base path
                // resolves to a different folder per module; base /base with module m1 gives
                // /base/intranet/m1.
                path = path + "/intranet/" + Session("modulo") + "";
                path = path.Replace(@"/", @"/");
                Configuracao dados1 = new Configuracao();

                string formatacao = path + "/formatacao.ini"; 
                    // The file is read once, and every later rreadv1 call searches these lines in
                    // memory; when the file is absent the array is empty and each lookup returns
                    // its "" default.
                    string[] formatacaov1 = System.IO.File.Exists(formatacao) ? System.IO.File.ReadAllLines(formatacao, System.Text.Encoding.Default) : new string[] { };



                // Each key below is read from the section named by the dashboard id, so two
                // dashboards in one module keep separate settings in the same file.
                string altura = rreadv1(formatacaov1, dashboard, "dashboard-altura", "");
				dados1.Altura = Strings.Trim(altura);
				string labelstatus = rreadv1(formatacaov1, dashboard, "dashboard-title-font-color", "");
				dados1.FontColor = Strings.Trim(labelstatus);
				string leftwidth = rreadv1(formatacaov1, dashboard, "leftwidth", "");
				dados1.leftwidth = Strings.Trim(leftwidth);

				string dashboardiconesvg = LerIconeMenuDashboard(formatacaov1, dashboard);
				dados1.IconeMenuSvg = dashboardiconesvg;

				string fontsize = rreadv1(formatacaov1, dashboard, "dashboard-title-font-size", "");
				dados1.FontSize = Strings.Trim(fontsize);
				string italic = rreadv1(formatacaov1, dashboard, "dashboard-title-font-italic", "");
				dados1.Italic = Strings.Trim(italic);
				string bold = rreadv1(formatacaov1, dashboard, "dashboard-title-font-bold", "");
				dados1.Bold = Strings.Trim(bold);
				string underline = rreadv1(formatacaov1, dashboard, "dashboard-title-font-underline", "");
				dados1.Underline = Strings.Trim(underline);
				string dlimitegrade = rreadv1(formatacaov1, dashboard, "dlimite", "");
				dados1.Dlimitegrade = Strings.Trim(dlimitegrade);
				string backgroundcolor = rreadv1(formatacaov1, dashboard, "dashboard-title-font-color-background", "");
				dados1.ColorBackground = Strings.Trim(backgroundcolor);
				string backgroundcolordashboard = rreadv1(formatacaov1, dashboard, "dashboard-color-background", "");
			    dados1.DashboardColorBackground = Strings.Trim(backgroundcolordashboard);
                // A blank background becomes white only when the app's BoxShadow setting counts as
                // borderless. Because && short-circuits, the database query runs only when the INI
                // value is empty.
                if (string.IsNullOrEmpty(dados1.DashboardColorBackground) && ProjetoAtualUsaAparenciaSemBordas())
                {
                    dados1.DashboardColorBackground = "#FFFFFF";
                }
                string backgroundimagemdashboard = rreadv1(formatacaov1, dashboard, "dashboard-image-background", "");
				dados1.DashboardImageBackground = Strings.Trim(backgroundimagemdashboard);
				 
                string iconcolor = rreadv1(formatacaov1, dashboard, "dashboard-title-icon-color", "");
				dados1.DashboardColorIconTitle = Strings.Trim(iconcolor);

                // Ordering comes from a separate dashboard_ordem.ini and applies to the whole
                // module, not to one dashboard. Empty or N gives false, S or true gives true, and
                // any other text leaves the property as the new Configuracao set it.
                string ativaordenacao = Strings.Trim(rread1(path + "/dashboard_ordem.ini", "DashboardOrdem", "ativar_ordenacao", ""));
                if (string.IsNullOrEmpty(ativaordenacao))
                {
                    dados1.AtivarOrdenacao = false;
                }else if (ativaordenacao == "N")
                {
                    dados1.AtivarOrdenacao = false;
                }else if (ativaordenacao == "S" || ativaordenacao == "true")
                {
                    dados1.AtivarOrdenacao = true;
                }

                // Only the exact text true turns this flag on. An empty value or any other text, S
                // included, leaves it false, because the second branch catches everything that is
                // not true.
                string ocultarCliente = Strings.Trim(rreadv1(formatacaov1, dashboard, "ativarproducao", ""));
                if (string.IsNullOrEmpty(ocultarCliente))
                {
                    dados1.AtivarOcultarModoCliente = false;
                }
                else if (ocultarCliente != "true")
                {
                    dados1.AtivarOcultarModoCliente = false;
                }else if (ocultarCliente == "S" || ocultarCliente == "true")
                {
                    dados1.AtivarOcultarModoCliente = true;
                }

				// Compared without trimming, so only an exact true sets the flag; any other value
				// leaves the property at its initial value.
				string TransparenciaFundo = rreadv1(formatacaov1, dashboard, "dashboard-menu-left-background-transparency", "");
				if (TransparenciaFundo == "true")
				{
					dados1.BackgroundTransparencyMenu = true;
				}

				string menucolor = rreadv1(formatacaov1, dashboard, "dashboard-menu-color", "");
				dados1.MenuDashboardColor = Strings.Trim(menucolor);

				string menuicontcolor = rreadv1(formatacaov1, dashboard, "dashboard-menu-icon-color", "");
				dados1.IconsMenuDashboardColor = Strings.Trim(menuicontcolor);

				string menutextcolor = rreadv1(formatacaov1, dashboard, "dashboard-menu-text-color", "");
				dados1.TextMenuColor = Strings.Trim(menutextcolor);

				string menutextdashcolor = rreadv1(formatacaov1, dashboard, "dashboard-menu-text-dash-color", "");
				dados1.TextMenuDashColor = Strings.Trim(menutextdashcolor);

                string menutextdashcolormobile = rreadv1(formatacaov1, dashboard, "dashboard-menu-text-dash-color-mobile", "");
                dados1.TextMenuDashColorMobile = Strings.Trim(menutextdashcolormobile);

                string menutextmenu = rreadv1(formatacaov1, dashboard, "dashboard-menu-text", "");
				dados1.TituloMenuDasboard = Strings.Trim(menutextmenu);

				string subtitulo = rreadv1(formatacaov1, dashboard, "subtitulo-dashboard-text", "");
				dados1.SubtituloDashboard = Strings.Trim(subtitulo);

				string zoomDashboardImpressao = rreadv1(formatacaov1, dashboard, "dashboard-print-zoom", "");
				dados1.ZoomImpressaoDashboard = Strings.Trim(zoomDashboardImpressao);

				string zoomDashboardImpressaomargintop = rreadv1(formatacaov1, dashboard, "dashboard-print-margintop", "");
				dados1.MarginTopImpressaoDashboard = Strings.Trim(zoomDashboardImpressaomargintop);

				string zoomDashboardImpressaomarginbottom = rreadv1(formatacaov1, dashboard, "dashboard-print-marginbottom", "");
				dados1.MarginBottomImpressaoDashboard = Strings.Trim(zoomDashboardImpressaomarginbottom);

				string zoomDashboardImpressaomarginright = rreadv1(formatacaov1, dashboard, "dashboard-print-marginright", "");
				dados1.MarginRightImpressaoDashboard = Strings.Trim(zoomDashboardImpressaomarginright);

				string zoomDashboardImpressaomarginleft = rreadv1(formatacaov1, dashboard, "dashboard-print-marginleft", "");
				dados1.MarginLeftImpressaoDashboard = Strings.Trim(zoomDashboardImpressaomarginleft);

				string alignmenutext = rreadv1(formatacaov1, dashboard, "dashboard-menutext-align", "");
				dados1.AlignTextMenu = Strings.Trim(alignmenutext);

				var loginUsuario = ContextManager.GetValue("login") ?? String.Empty;
                // The palette setting comes from config.ini under mpathr(), not from the module
                // folder, so it does not vary by dashboard.
                dados1.paletaoriginal = cread(mpathr() + "/config.ini", "paletaoriginal", "", 0);

                dados1.FormatNumItems = new List<FormatNumItem>();
				// The list is created before the check, so callers get an empty list rather than
				// null when the formatting database does not exist.
				if (this.ExisteBancoFormatacaoNumerica())
				{
					// Rows are filtered by the session company with single quotes doubled inside
					// the value; a null company becomes an empty string.
					DataTable tabelar = this.ExecutaSQLDataTable("SELECT campo, tipo, unit, precisao FROM FieldFormats WHERE empresa='" + (Session("lempresa") ?? "").Replace("'", "''") + "'", fformat(), "sqlite", "", "", 0);
					if (tabelar != null)
					{
						foreach (DataRow dr in tabelar.Rows)
						{
							// precisao goes through Convert.ToInt32, so a NULL in that column
							// throws, and the outer catch turns the whole response into null.
							dados1.FormatNumItems.Add(new FormatNumItem { campo = dr["campo"].ToString(), tipo = dr["tipo"].ToString(), unit = dr["unit"].ToString(),
														precisao = Convert.ToInt32(dr["precisao"]) });
						}
                    }
				}
                // Stores the raw, untrimmed text of the key already tested for
                // BackgroundTransparencyMenu, so the client gets both the flag and the original
                // string.
                dados1.aplicarFundoTransparenteMenuDashboard = rreadv1(formatacaov1, dashboard, "dashboard-menu-left-background-transparency", "");

                // The component title settings ending in -geral are also read from the dashboard
                // section and passed on as trimmed strings; nothing here interprets them.
                string fontsizecomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-font-size-geral", "");
                dados1.FontSizeComponenteGeral = Strings.Trim(fontsizecomponentegeral);
                string italiccomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-font-italic-geral", "");
                dados1.ItalicComponenteGeral = Strings.Trim(italiccomponentegeral);
                string boldcomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-font-bold-geral", "");
                dados1.BoldComponenteGeral = Strings.Trim(boldcomponentegeral);
                string underlinecomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-font-underline-geral", "");
                dados1.UnderlineComponenteGeral = Strings.Trim(underlinecomponentegeral);
                string fontcolorcomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-font-color-geral", "");
                dados1.FontColorComponenteGeral = Strings.Trim(fontcolorcomponentegeral);
                string iconcolorcomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-color-icon-geral", "");
                dados1.ComponenteColorIconTitleGeral = Strings.Trim(iconcolorcomponentegeral);
                string backgroundcolorcomponentegeral = rreadv1(formatacaov1, dashboard, "component-title-color-background-geral", "");
                dados1.ColorBackgroundComponenteGeral = Strings.Trim(backgroundcolorcomponentegeral);
                string aplicarfundotransparentecomponentegeral = rreadv1(formatacaov1, dashboard, "component-aplicar-background-transparency-geral", "");
                dados1.AplicarFundoTransparenteComponenteGeral = Strings.Trim(aplicarfundotransparentecomponentegeral);
                string fontcolorbackgroundcomponentegeral = rreadv1(formatacaov1, dashboard, "component-color-background-geral", "");
                dados1.FontColorBackgroundComponenteGeral = Strings.Trim(fontcolorbackgroundcomponentegeral);
                string ocultarsdadoscomponentegeral = rreadv1(formatacaov1, dashboard, "ocultarsdados", "");
                dados1.ocultarsdados = Strings.Trim(ocultarsdadoscomponentegeral);
                string centralizarComponenteTituloGeral = rreadv1(formatacaov1, dashboard, "component-title-centralizar-geral", "");
                dados1.CentralizarTituloComponenteGeral = Strings.Trim(centralizarComponenteTituloGeral);
                string removerfundotransparenteComponeteTituloGeral = rreadv1(formatacaov1, dashboard, "component-remover-background-transparency-title-geral", "");
                dados1.RemoverFundoTransparenteTituloGeral = Strings.Trim(removerfundotransparenteComponeteTituloGeral);

                // Like the other -geral values, this switch goes to the client as text, so the
                // decision whether the general component settings apply is made there.
                string ativarConfiguracaoGeralComponenteGeral = rreadv1(formatacaov1, dashboard, "ativar-configuracao-geral-componente-geral", "");
                dados1.AtivarConfiguracaoComponenteGeral = Strings.Trim(ativarConfiguracaoGeralComponenteGeral);

                string modotamanhoimagemfundoDashboard = rreadv1(formatacaov1, dashboard, "modo-image-background", "");
                dados1.ModoTamanhoImagemFundoDashboard = Strings.Trim(modotamanhoimagemfundoDashboard);

                // The memo step has its own empty catch, so an unreadable memo only leaves
                // TextBotaoInformacao unset while the rest of the configuration is still returned.
                try
                {
                    // The memo file is named after the dashboard id and sits in the module folder,
                    // so dashboard d1 reads d1_infodash.memo.
                    string arquivomemo = path + "/" + dashboard + "_infodash.memo";
                    // Ler o arquivo .memo, mantendo as quebras de linha
                    string memoInfo = "";
                    if (System.IO.File.Exists(arquivomemo))
                    {
                        using (var sr = new StreamReader(arquivomemo, System.Text.Encoding.Default))
                        {
                            // Read all lines and join them with a newline
                            int count = 0;
                            // Peek returns -1 at the end of the stream. The first line is taken as
                            // is and each later line is prefixed with Environment.NewLine, so
                            // lines a and b yield a, NewLine, b with no trailing break.
                            while (sr.Peek() != -1) // Check if the end of the file has been reached
                            {
                                if (count == 0)
                                {
                                    memoInfo = sr.ReadLine();
                                }
                                else
                                {
                                    memoInfo = memoInfo + Environment.NewLine + sr.ReadLine();
                                }
                                count++;
                            }
                        }
                    }
                    dados1.TextBotaoInformacao = memoInfo;
                }
                catch { }
                return dados1;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the caller receives null with no sign
                // of which setting failed.
                grava_log("Erro ao ler configurações: ", e.Message, "", 1);
                return null;
            }
		}

        /// <summary>
        /// Looks up BoxShadow for the session company and module in the aplicativos table and lets
        /// DashboardAppearanceDefaults decide whether that value means a borderless look. Any
        /// failure, such as a connection or query error, returns false, so the caller treats the
        /// app as bordered.
        /// </summary>
        private bool ProjetoAtualUsaAparenciaSemBordas()
        {
            try
            {
                using (var con = new SqliteConnection(fconexaoap()))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT BoxShadow
                                    FROM aplicativos
                                    WHERE empresa = $empresa AND modulo = $modulo
                                    LIMIT 1";
                        // Values are bound as parameters. Because of LIMIT 1, only the first
                        // matching row counts when several share the same company and module.
                        cmd.Parameters.AddWithValue("$empresa", Session("lempresa"));
                        cmd.Parameters.AddWithValue("$modulo", Session("modulo"));

                        // ExecuteScalar returns null when no row matches, and ?. then passes null
                        // on instead of throwing.
                        return DashboardAppearanceDefaults.UsesBorderlessAppearance(cmd.ExecuteScalar()?.ToString());
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Salva um snapshot dos ícones customizados (SVGs) do menu lateral do Dashboard por cliente.
        /// Caminho: aplicativos/{empresa}/intranet/{modulo}/formatacoes/{dashboard}/icones_customizados.json
        /// </summary>
        [HttpPost]
        public IActionResult SalvarIconesCustomizados([FromBody] IconesCustomInput input)
        {
            try
            {
                // A blank or missing dashboard id maps to a folder named default, so every call
                // made without an id shares one icon file.
                string dash = !string.IsNullOrWhiteSpace(input.dashboard) ? input.dashboard : "default";
                // Here the base folder comes from mpath("") on the server, while
                // ObterIconesCustomizados builds it from the path in the request. The reader
                // therefore finds this file only when both resolve to the same folder.
                string baseFormatacoes = this.mpath("") + "/intranet/" + Session("modulo") + "/formatacoes";
                string pasta = baseFormatacoes + "/" + dash;
                pasta = pasta.Replace("\\", "/");

                // Rejects ids that resolve outside formatacoes. An id of ../x lands beside
                // formatacoes and fails, while an id of d1 gives formatacoes/d1 and passes.
                if (!PastaDentroDaBase(baseFormatacoes.Replace("\\", "/"), pasta))
                {
                    return Json(new { success = false, message = "Dashboard inválido." });
                }

                // Directory.CreateDirectory also creates missing parent folders, so formatacoes
                // itself need not exist beforehand.
                if (!Directory.Exists(pasta))
                {
                    Directory.CreateDirectory(pasta);
                }

                string arquivo = pasta + "/icones_customizados.json";
                var dados = new Dictionary<string, string>();
                // Only non-blank SVG values are kept. A null icones collection or all-blank values
                // still write a file holding an empty object.
                if (input.icones != null)
                {
                    foreach (var par in input.icones)
                    {
                        if (!string.IsNullOrWhiteSpace(par.Value))
                        {
                            dados[par.Key] = par.Value;
                        }
                    }
                }
                string json = System.Text.Json.JsonSerializer.Serialize(dados, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Replaces the whole file, so a key sent blank loses any icon stored before.
                // Encoding.UTF8 writes a byte order mark, which ReadAllText in the reader detects
                // and strips.
                System.IO.File.WriteAllText(arquivo, json, Encoding.UTF8);

                return Json(new { success = true });
            }
            catch (Exception e)
            {
                grava_log("Erro ao salvar ícones customizados: ", e.Message, "", 1);
                // Unlike the reading actions, this returns the exception message to the client as
                // well as logging it.
                return Json(new { success = false, message = e.Message });
            }
        }

        /// <summary>
        /// Retorna o snapshot dos ícones customizados (SVGs) do menu do Dashboard por cliente.
        /// </summary>
        [HttpPost]
        public IActionResult ObterIconesCustomizados([FromBody] Prop dados)
        {
            try
            {
                // Uses the same default id and folder rule as SalvarIconesCustomizados, so both
                // point at the same file for a given dashboard id.
                string dash = !string.IsNullOrWhiteSpace(dados.dashboard) ? dados.dashboard : "default";
                string baseFormatacoes = dados.path + "/intranet/" + Session("modulo") + "/formatacoes";
                string pasta = baseFormatacoes + "/" + dash;
                pasta = pasta.Replace("\\", "/");

                if (!PastaDentroDaBase(baseFormatacoes.Replace("\\", "/"), pasta))
                {
                    // An id outside the base, a missing file and any read or parse error all give
                    // the same empty JSON object, so the client cannot tell these cases apart.
                    return Json(new { });
                }

                string arquivo = pasta + "/icones_customizados.json";
                if (!System.IO.File.Exists(arquivo))
                {
                    return Json(new { });
                }

                string conteudo = System.IO.File.ReadAllText(arquivo, Encoding.UTF8);
                var dicionario = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(conteudo);
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // an empty dictionary.
                return Json(dicionario ?? new Dictionary<string, string>());
            }
            catch (Exception e)
            {
                grava_log("Erro ao obter ícones customizados: ", e.Message, "", 1);
                return Json(new { });
            }
        }

        /// <summary>
        /// Both paths are made absolute, trailing slashes are trimmed and one separator is
        /// appended, so the prefix test cannot match a sibling such as formatacoesX. The child must
        /// be strictly longer, so an id of . that resolves to the base itself is refused.
        /// </summary>
        private static bool PastaDentroDaBase(string baseDir, string pasta)
        {
            string baseFull = Path.GetFullPath(baseDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(pasta).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lists the module's dashboards in display order. Company and module come from
        /// ContextManager, and the files are read under the process's current directory rather than
        /// mpath. Numbers from dashboard_ordem.ini place each dashboard in one of 101 slots,
        /// unnumbered dashboards fill the lowest free slots, and empty slots are dropped. Any
        /// failure, including a missing DashboardWeb folder, returns null without logging.
        /// </summary>
        [HttpPost]
        public List<DashboardsOrder> ObtenhaDashboardIdsOrden()
		{
			try
			{

				List<string> dashboards = new List<string>();
                List<DashboardsOrder> dashboardid = new List<DashboardsOrder>();

                // rread1 is called through a new BaseController instance here rather than through
                // this controller.
                BaseController cb = new BaseController();

                string p_lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
				string p_modulo = ContextManager.GetValue("modulo") ?? string.Empty;
				 var fullPathf = Directory.GetCurrentDirectory() + "/" + p_lempresa + "/intranet/" + p_modulo + "";
				string formatacao = fullPathf + "/formatacao.ini";
                string[] formatacaov1 = System.IO.File.Exists(formatacao) ? System.IO.File.ReadAllLines(formatacao, System.Text.Encoding.Default) : new string[] { };



                // Directory.GetFiles throws when DashboardWeb is missing, which ends the action in
                // the catch.
                string[] dashboardsleitura = Directory.GetFiles(fullPathf + "/DashboardWeb");
                foreach (string dash in dashboardsleitura)
                {

                    FileInfo file = new FileInfo(dash);

                    // A file counts when its extension contains .xml, and its id is the name cut
                    // at the last .xml, so vendas.xml gives vendas.
                    if (file.Extension.Contains(".xml"))
                    {
                        dashboards.Add(file.Name.Substring(0, file.Name.LastIndexOf(".xml")));
                    }
                }


                // The slot index is the order number itself, so numbers must lie between 0 and
                // 100; a larger, negative or non-numeric value throws and the whole list becomes
                // null. When two dashboards share a number, the one read later overwrites the
                // earlier, which then does not appear.
                string[] ordemDashboard = new string[101];
                ArrayList dashSemOrdem = new ArrayList();

                int i = 0;
                foreach (var dashboard in dashboards.ToList())
                {

                    string ordem = Strings.Trim(cb.rread1(fullPathf + "/dashboard_ordem.ini", "DashboardOrdem", string.Format("{0}", dashboard), ""));

                    if (!string.IsNullOrEmpty(ordem))
                    {

                        ordemDashboard[int.Parse(ordem)] = dashboard;
                    }
                    else
                    {
                        dashSemOrdem.Add(dashboard);
                        
                    }
                }

                i = 0;
                // Each unnumbered dashboard takes the first empty slot, scanning from 0. If A has
                // order 2 and B and C have none, B takes slot 0 and C takes slot 1, giving B, C,
                // A. A dashboard that finds no free slot is left out.
                foreach (var dashboard in dashSemOrdem)
                {
                    i = 0;
                    // Iterates over a copy while writing into the array, and i tracks the position
                    // because foreach gives none.
                    foreach (var dash in ordemDashboard.ToList())
                    {
                        if (string.IsNullOrEmpty(dash))
                        {
                            ordemDashboard[i] = dashboard.ToString();
                            break;
                        }
                        i++;
                    }
                }


                List<string> ordemdashboard = new List<string>();
                ordemdashboard.AddRange(ordemDashboard);

                // Drops the slots that stayed empty and leaves the ids in slot order.
                ordemdashboard.RemoveAll(x => string.IsNullOrEmpty(x) || string.IsNullOrEmpty(x));
                foreach (var dash in ordemdashboard)
                {
                    DashboardsOrder dashboardsOrder = new DashboardsOrder();
                    dashboardsOrder.Id = dash;

                    XmlDocument xml = new XmlDocument();
                    xml.Load(fullPathf + "/DashboardWeb/" + dash + ".xml");
                    // The title is the Text attribute of the first Title element anywhere in the
                    // XML; a file without one throws and the action returns null.
                    XmlNodeList DashboardTitle = xml.DocumentElement.SelectNodes("//Title");
                    var strng = DashboardTitle[0].Attributes["Text"].InnerText;

                    dashboardsOrder.Name = strng;


                    string dashboardiconesvg = LerIconeMenuDashboard(formatacaov1, dash);
                    dashboardsOrder.IconeSvg = dashboardiconesvg;
                    dashboardid.Add(dashboardsOrder);

                }
                
                return dashboardid;
            }
            catch (Exception e)
            {

                return null;
            }
        }


        /// <summary>
        /// Follows the same ordering rules as ObtenhaDashboardIdsOrden, but the folder comes from
        /// mpath("") and the session module, and titles are read through obtenhaTituloDashboard.
        /// Failures also return null without logging.
        /// </summary>
        [HttpPost]
        public List<DashboardsOrder> ObtenhaDashboardIdsOrdenado()
        {
            try
            {

                List<string> dashboards = new List<string>();
                List<DashboardsOrder> dashboardid = new List<DashboardsOrder>();;

                var fullPath = this.mpath("") + "/intranet/" + Session("modulo") + "";
                string formatacao = fullPath + "/formatacao.ini";
                string[] formatacaov1 = System.IO.File.Exists(formatacao) ? System.IO.File.ReadAllLines(formatacao, System.Text.Encoding.Default) : new string[] { };


                string[] dashboardsleitura = Directory.GetFiles(fullPath + "/DashboardWeb");
                foreach (string dash in dashboardsleitura)
                {

                    FileInfo file = new FileInfo(dash);

                    if (file.Extension.Contains(".xml"))
                    {
                        dashboards.Add(file.Name.Substring(0, file.Name.LastIndexOf(".xml")));
                    }
                }


                string[] ordemDashboard = new string[101];
                ArrayList dashSemOrdem = new ArrayList();

                int i = 0;
                foreach (var dashboard in dashboards.ToList())
                {

                    // Numbers are looked up in the DashboardOrdem section with the dashboard id as
                    // key, so vendas=3 puts vendas in slot 3.
                    string ordem = Strings.Trim(rread1(fullPath + "/dashboard_ordem.ini", "DashboardOrdem", string.Format("{0}", dashboard), ""));

                    if (!string.IsNullOrEmpty(ordem))
                    {
                        ordemDashboard[int.Parse(ordem)] = dashboard;
                    }
                    else
                    {
                        dashSemOrdem.Add(dashboard);
                    }
                }


                //Adicionando dashboard que não possuem ordem
                i = 0;
                // Gaps below the highest number are filled first, so an unnumbered dashboard can
                // come before numbered ones.
                foreach (var dashboard in dashSemOrdem)
                {
                    i = 0;
                    foreach (var dash in ordemDashboard.ToList())
                    {
                        if (string.IsNullOrEmpty(dash))
                        {
                            ordemDashboard[i] = dashboard.ToString();
                            break;
                        }
                        i++;
                    }
                }


                List<string> ordemdashboard = new List<string>();
                ordemdashboard.AddRange(ordemDashboard);

                ordemdashboard.RemoveAll(x => string.IsNullOrEmpty(x) || string.IsNullOrEmpty(x));
                foreach (var dash in ordemdashboard)
                {
                    DashboardsOrder dashboardsOrder = new DashboardsOrder();
                    dashboardsOrder.Id = dash;
                  
                   
                    dashboardsOrder.Name = obtenhaTituloDashboard(dash, fullPath + "/DashboardWeb");

                    string dashboardiconesvg = LerIconeMenuDashboard(formatacaov1, dash);
                    dashboardsOrder.IconeSvg = dashboardiconesvg;
                    dashboardid.Add(dashboardsOrder);

                }
                 
                return dashboardid;
            }
            catch (Exception e)
            {

                return null;
            }
        }

		/// <summary>
		/// Returns which components to show for one user on the current panel, using two reads of
		/// formatacao.ini. The first read gets painel_atual_{usuario} from the dashboardId section,
		/// and the second gets componentes_mostrar_{usuario}_{panel}; user u1 on panel 2 reads
		/// componentes_mostrar_u1_2. With no current panel the key ends in an underscore. There is
		/// no try/catch, so a file error reaches the framework.
		/// </summary>
		[HttpPost]
		public Configuracao ObtenhaDadosMostrarComponentes([FromBody] Prop dados)
		{


			string path = dados.path;
			string dashboardId = dados.dashboardId;
			string usuario = dados.usuario;
			path = path + "/intranet/" + Session("modulo") + "";
			path = path.Replace(@"/", @"/");
			string painelAtual = Strings.Trim(rread1(path + "/formatacao.ini", dashboardId, "painel_atual_" + usuario + "", ""));
			Configuracao dadosConfiguracoes = new Configuracao();
			dadosConfiguracoes.ComponentesNaoOcultos = Strings.Trim(rread1(path + "/formatacao.ini", dashboardId, "componentes_mostrar_" + usuario + "_" + painelAtual + "", ""));

			return dadosConfiguracoes;

		}

		/// <summary>
		/// Loads the dashboard XML and returns the Text attribute of its first Title element. It
		/// throws when the file, the element or the attribute is missing, and the callers rely on
		/// their own catch.
		/// </summary>
		private string obtenhaTituloDashboard(string dash,string path)
        {
			XmlDocument xml = new XmlDocument();
			xml.Load(path + "/" + dash + ".xml");
			XmlNodeList DashboardTitle = xml.DocumentElement.SelectNodes("//Title");
			var strng = DashboardTitle[0].Attributes["Text"].InnerText;
			return strng;
        }

		/// <summary>
		/// Reads primeiroparametro_{nomeParametro} from the dashboard's section of
		/// paramConexao.ini, using the request path as given, without the /intranet/ module folder.
		/// A blank name returns "" without reading the file, and any error is logged and also
		/// returns "".
		/// </summary>
		[HttpPost]
		public string ObtenhaParametroPadraoConexaoString([FromBody] Prop dados)
		{
			string path = dados.path;
			string dashboard = dados.dashboard;
			string nomeParametro = dados.nomeParametro;
			string retornoDados = "";
			try
			{
				if (!string.IsNullOrEmpty(nomeParametro))
				{
					retornoDados = Strings.Trim(rread1(path + "/paramConexao.ini", dashboard, "primeiroparametro_" + nomeParametro, ""));
				}

				return retornoDados;

			}
			catch (Exception ex)
			{
				grava_log("Erro ao salvar", ex.Message, "", 0);
				return retornoDados;
			}
		}

		/// <summary>
		/// Returns the stored value of param_{nomeParametro} from the dashboard's section of
		/// paramConexao.ini in the module folder; the name dataini reads param_dataini. A blank
		/// name or any error returns "".
		/// </summary>
		[HttpPost]
		public string ObtenhaParametroPadraoConexao([FromBody] Prop dados)
		{
			string path = dados.path;
			string dashboard = dados.dashboard;
			string nomeParametro = dados.nomeParametro;
			//adicionando os dias pré-definidos no dropdown (select)
			List<SelectListItem> DatasParametros = new List<SelectListItem>();
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Data Padrão", Value = "0" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Dia 01 do Mês Atual", Value = "1" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Dia 01 da Semana Atual", Value = "2" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Ano Atual", Value = "3" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Menos X dias", Value = "4" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Dia 1 de X meses atrás", Value = "5" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Último dia do Mês Atual", Value = "6" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Último dia do Ano Atual", Value = "7" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Primeiro dia do ano Anterior", Value = "8" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Último dia do Ano Anterior", Value = "9" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Próximos N dias", Value = "13" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Próximos N meses", Value = "14" });
			DatasParametros.Insert(DatasParametros.Count, new SelectListItem { Text = "Próximos N anos", Value = "15" });

			string retornoDados = "";
			try
			{
				if (!string.IsNullOrEmpty(nomeParametro))
				{
					path = path + "/intranet/" + Session("modulo") + "";
					path = path.Replace(@"/", @"/");
					retornoDados = Strings.Trim(rread1(path + "/paramConexao.ini", dashboard, string.Format("param_{0}", nomeParametro), ""));
				}

				return retornoDados;

			}
			catch (Exception ex)
			{
				grava_log("Erro ao salvar", ex.Message, "", 0);
				return retornoDados;
			}
		}


		/// <summary>
		/// Appends a cookie named General with value 1 and returns null on every path. isActive is
		/// dereferenced before the try, so a request without it throws before the cookie is set.
		/// </summary>
		[HttpPost]
		public string SetFilterWithCustomUserParameters([FromBody] Prop dados)
		{
			bool pSetFilterWithCustomUserParameters = dados.isActive.Value;
			try
			{
				Response.Cookies.Append(
						"General",
						"1");
			}
			catch (Exception e)
			{
				grava_log("Erro ", e.Message, "", 0);
			}
			return null;
		}

		/// <summary>
		/// Returns popup settings for one component and the fields in arrFields. The component file
		/// under pathformat(dashboard) is preferred to formatacao.ini when it exists, and an empty
		/// Configuracao comes back when neither file exists. Component keys use the section
		/// dashboard_componente, and field keys use dashboard_componente_campo.
		/// </summary>
		[HttpPost]
		public Configuracao ObtenhaHabilitarConfiguracaoCampoPopup([FromBody] Prop dados)
		{
			Configuracao dados1 = new Configuracao();
			string path = dados.path;
			string dashboard = dados.dashboard;
			string[] arrFields = dados.arrFields;
			string componenteId = dados.componenteId;
			path = path + "/intranet/" + Session("modulo") + "";
			path = path.Replace(@"/", @"/");

            //Ler primeiro o formatacao.ini
            string[] formatacaov1 = null;
            if (System.IO.File.Exists(path + "/formatacao.ini"))
            {
                // Read without an encoding argument, so the bytes are decoded as UTF-8, with a
                // byte order mark detected if present.
                formatacaov1 = System.IO.File.ReadAllLines(path + "/formatacao.ini");
            }
            string pathformats = pathformat(dashboard);
            pathformats = pathformats + "/" + componenteId + ".ini";
            pathformats = pathformats.Replace(@"/", @"/");
            if (System.IO.File.Exists(pathformats))
            {
                // When the component file exists, its lines replace the formatacao.ini lines
                // completely for the in-memory lookups below.
                formatacaov1 = System.IO.File.ReadAllLines(pathformats); //Procura o campo primeiro no "formatacoes"
            }
            else if (!System.IO.File.Exists(path + "/formatacao.ini"))
            {
                return dados1;
            }


            string pathbase = path; //Salva o caminho base

			// Dashboard d1 with component c3 uses the section d1_c3.
			string habilitarpopup = Strings.Trim(rreadv1(formatacaov1, dashboard + "_" + componenteId, "componente-habilitar-popup", ""));
            dados1.HabilitarPopupComponente = habilitarpopup;

            // When the component file supplied the lines but lacked the key, this reads
            // formatacao.ini from disk so the general file still applies.
            if (habilitarpopup == "")
            {
                habilitarpopup = Strings.Trim(rread1(path + "/formatacao.ini", dashboard + "_" + componenteId, "componente-habilitar-popup", ""));
                dados1.HabilitarPopupComponente = habilitarpopup;
            }


            // Read only from the lines in memory, with no second lookup, so a component file
            // without this key yields "" even when formatacao.ini has it.
            string distinctlinhas = Strings.Trim(rreadv1(formatacaov1, dashboard + "_" + componenteId, "distinctlinhas", ""));
			dados1.distinctlinhas = distinctlinhas;


			{

				dados1.DadosConfiguracaoCamposPopupList = new List<ConfiguracaoCamposPopup>();

				// arrFields is not checked for null, so a request without it throws, and nothing
				// here catches that. Each field reads four keys in the section
				// dashboard_componente_campo, such as d1_c3_valor, first from the component file
				// and then from formatacao.ini.
				foreach (string campo in arrFields)
				{
								//verificando antes se existe o .ini dentro da pasta "formatacoes" e lendo nele também
                    string visivel = Strings.Trim(rread1(pathformats, dashboard + "_" + componenteId + "_" + campo, "visivel", ""));
                    if (string.IsNullOrEmpty(visivel))
                    {
                        visivel = Strings.Trim(rread1(pathbase + "/formatacao.ini", dashboard + "_" + componenteId + "_" + campo, "visivel", ""));
                    }

					string amigavel = Strings.Trim(rread1(pathformats, dashboard + "_" + componenteId + "_" + campo, "amigavel", ""));
                    if (string.IsNullOrEmpty(amigavel))
                    {
                        amigavel = Strings.Trim(rread1(pathbase + "/formatacao.ini", dashboard + "_" + componenteId + "_" + campo, "amigavel", ""));
                    }

                    string decimais = Strings.Trim(rread1(pathformats, dashboard + "_" + componenteId + "_" + campo, "decimais", ""));
                    if (string.IsNullOrEmpty(decimais))
                    {
                        decimais = Strings.Trim(rread1(pathbase + "/formatacao.ini", dashboard + "_" + componenteId + "_" + campo, "decimais", ""));
                    }

                    string ordem = Strings.Trim(rread1(pathformats, dashboard + "_" + componenteId + "_" + campo, "ordem", ""));
                    if (string.IsNullOrEmpty(ordem))
                    {
                        ordem = Strings.Trim(rread1(pathbase + "/formatacao.ini", dashboard + "_" + componenteId + "_" + campo, "ordem", ""));
                    }


                    // A field is returned only when visivel holds some text, whatever that text
                    // is. A field without visivel in either file is left out even when its other
                    // keys are set.
                    if (!string.IsNullOrEmpty(visivel))
					{
						ConfiguracaoCamposPopup dadosConfiguracaoCamposPopup = new ConfiguracaoCamposPopup();
						dadosConfiguracaoCamposPopup.campo = campo;
						dadosConfiguracaoCamposPopup.amigavel = amigavel;
						dadosConfiguracaoCamposPopup.decimais = decimais;
						dadosConfiguracaoCamposPopup.ordem = ordem;
						dadosConfiguracaoCamposPopup.visivel = visivel;

						dados1.DadosConfiguracaoCamposPopupList.Add(dadosConfiguracaoCamposPopup);
					}
				}

			}

			return dados1;

		}


        /// <summary>
        /// Toggles which data source feeds a dashboard's title. The value is kept in the company's
        /// modulos.ini under the key company_module_dashboard_dashbtitulo. An empty stored value is
        /// replaced by the selected data source id, and any stored value is cleared to "". The
        /// first call with ds1 stores ds1, and the next call clears it whatever id is sent.
        /// </summary>
        [HttpPost]
        public IActionResult setarcaption([FromBody] Prop dados)
        {
            try
            {
                string datasourceid = dados.dataSourceIdSelected;
                string dashboardid = dados.dashboardIdSelected;
                string dashsource = Session("lempresa") + "_" + Session("modulo") + "_" + dashboardid + "_" + "dashbtitulo";
                var resposta = Strings.Trim(read(mpathr() + "\\" + Session("lempresa") + "\\modulos.ini", "" + dashsource + "", "", null, 0));

                if (string.IsNullOrEmpty(resposta))
                {
                    resposta = datasourceid;
                }
                else
                {
                    resposta = "";
                }

                // The write always happens. When both the stored value and the sent id are empty,
                // "" is written and the removal message is returned.
                write(mpathr() + "\\" + Session("lempresa") + "\\modulos.ini", dashsource, resposta.ToString(), mpathr() + "\\" + Session("lempresa"), Session("lempresa"));

                if (!string.IsNullOrEmpty(resposta))
                {
                    return Json(new { success = true, message = "Fonte de dados setada como origem do Titulo!" });
                }
                else
                {
                    return Json(new { success = true, message = "Fonte de dados retirada como origem do Titulo!" });
                }
            }
            catch (Exception e)
            {
                // Errors here are not logged; only the message goes back to the client, with
                // success false.
                return Json(new { success = false, message = "Erro ao setar: " + e.Message });
            }
        }




    }


}
