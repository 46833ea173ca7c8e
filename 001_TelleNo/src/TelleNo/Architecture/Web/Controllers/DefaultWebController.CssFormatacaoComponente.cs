/*
 * Turns per-component formatting settings kept in ini files into scoped CSS, plus a little jQuery,
 * for a DevExpress web dashboard. For each requested component the action reads that component's
 * own ini lines, or else the module's formatacao.ini lines, and looks keys up through rreadv1 in
 * the section dashboardId_componenteId. Dashboard-wide values come from formatacao.ini through
 * LerFormatacao, in the section named by the dashboard id, and take part only while
 * ativar-configuracao-geral-componente-geral is the exact text true. Most rules are scoped with
 * [data-layout-item-name='componenteId'], and type substrings in each name pick the rule blocks.
 * All components' CSS and script statements return together in one
 * CssJavascriptFormacatacaoDashboard.
 */
namespace TelleNo.Architecture.Web.Controllers
{
	using System;
	using System.Linq;
	using System.Net.Http;
	using System.Net.Mail;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Text;
	using Hangfire;
	using Microsoft.AspNetCore.Mvc;
	using TelleNo;
	using TelleNo.Architecture.Web;
	using DevExpress.AspNetCore.Reporting.QueryBuilder;
	using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
	using DevExpress.AspNetCore.Reporting.WebDocumentViewer;
	using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
	using DevExpress.DataAccess.ConnectionParameters;
	using DevExpress.DashboardCommon;
	using DevExpress.DashboardWeb;
	using DevExpress.DataAccess.Excel;
	using DevExpress.XtraReports.UI;
	using ExcelDataReader;
	using Docnet.Core;
	using Docnet.Core.Converters;
	using Docnet.Core.Models;
	using SixLabors.ImageSharp;
	using SixLabors.ImageSharp.PixelFormats;
	using iText = iText.Kernel;
	using RestSharp;
	using System.DirectoryServices;
	using System.Data.Common;
	using System.Data.SQLite;
	using System.IO;
	using System.Data.OleDb;
	using System.Dynamic;
	using C = Microsoft.AspNetCore.Mvc;
	using Microsoft.AspNetCore.Antiforgery;
	using System.Net.NetworkInformation;
	using System.Xml.Linq;

	public partial class DefaultWebController : BaseController
	{
		/// <summary>
		/// POST action whose JSON body binds to Prop; it reads dados.dashboardId,
		/// dados.componenteIds and dados.isMobile. The result carries two strings: css, with the
		/// rules of every component in request order, and javascript, with statements collected
		/// along the way. A component produces output only if it passes the path check and gets
		/// formatting lines. A name that matches none of the type substrings still receives the
		/// title rules computed before the type blocks, such as title colour, size, icon colour and
		/// centering.
		/// </summary>
		[C.HttpPost]
		public CssJavascriptFormacatacaoDashboard ObterCssFormatacaoComponenteDashboard([FromBody] Prop dados)
		{
			// The dashboard id is used three ways below: as the file name dashboardId.xml inside
			// the DashboardWeb folder, as the argument to pathformat for the per-component ini
			// folder, and as the prefix of every rreadv1 section. For example, dashboard vendas
			// and component gridDashboardItem1 give the section vendas_gridDashboardItem1.
			// LerFormatacao uses the dashboard id alone as its section inside formatacao.ini.
			string dashboardId = dados.dashboardId;
			// The names are used exactly as sent. A null array makes string.Join below throw
			// ArgumentNullException before any file is touched, while an empty array runs the
			// folder steps and then returns empty css and javascript strings.
			string[] componenteIdsArrayCsv = dados.componenteIds;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			CssJavascriptFormacatacaoDashboard css = new CssJavascriptFormacatacaoDashboard();
			string componenteIds = string.Join(",", componenteIdsArrayCsv);
			// Receives each component's finished row only at the end of its iteration, so the
			// output order follows componenteIds. Despite the name it holds every generated rule,
			// not only rules meant for mobile screens.
			System.Text.StringBuilder backgroundCssMobile = new System.Text.StringBuilder();
			// Collects jQuery statements: delayed height setters for components on mobile and
			// inline-style setters for tab containers. They are joined with no wrapper or
			// separator beyond the semicolon each one already ends with.
			System.Text.StringBuilder javascriptMinHeightSize = new System.Text.StringBuilder();
			// Declared outside the loop, so its content carries over from one iteration to the
			// next and changes only when one of the two file reads below runs.
			string[] allLines = null;
			// Module folder that holds the dashboard XML files; the same folder plus
			// dashboardId.xml is loaded again with XDocument for transparent custom items.
			var pastaDashboardWeb = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb";
			// The XML path is built from the dashboard id sent by the client and passed to
			// IsInsideFolder with the folder. A false result stops everything: nothing is read or
			// created, and the response carries two empty strings rather than nulls, so callers
			// can use both fields without null checks.
			if (!IsInsideFolder(pastaDashboardWeb, pastaDashboardWeb + "/" + dashboardId + ".xml"))
			{
				css.css = string.Empty;
				css.javascript = string.Empty;
				return css;
			}
			// pathformat maps the dashboard id to the folder that holds one componenteId.ini per
			// component; every per-component file path below starts from it.
			var pathDashboard = pathformat(dashboardId);
			// The folder is created when missing, even if this request then finds no component
			// file in it, so a later request sees it already present.
			if (!Directory.Exists(pathDashboard))
			{
				CreateDirectory1(pathDashboard);
			}
			var filePath = pathDashboard;
			// Module folder; every LerFormatacao call below reads path/formatacao.ini, and the
			// fallback lines for components without a usable file come from that same file.
			var path = mpath("") + "/intranet/" + Session("modulo");
			var vformatGeral = System.IO.File.Exists(path + "/formatacao.ini") ? System.IO.File.ReadAllLines(path + "/formatacao.ini", Encoding.Default) : null;
			// Components are handled independently and in request order. A name sent twice is
			// processed twice and its rules appear twice in the css string.
			foreach (var componenteId in componenteIdsArrayCsv)
			{
				// Null or empty names are skipped without producing any rule or script.
				if (!string.IsNullOrEmpty(componenteId))
				{
					// Each component ini path is built from the requested name and checked against
					// the dashboard folder. A failing name only skips this component with
					// continue, so the remaining components still produce their CSS.
					if (!IsInsideFolder(pathDashboard, pathDashboard + "/" + componenteId + ".ini"))
					{
						continue;
					}
					// file records whether the component has its own usable settings; when it
					// stays false the general file may replace the lines below.
					var file = false;
					if (System.IO.File.Exists(pathDashboard + "/" + componenteId + ".ini"))
					{
						allLines = System.IO.File.ReadAllLines(pathDashboard + "/" + componenteId + ".ini");
						file = true;
						// A component file with three lines or fewer counts as missing, for
						// example a file holding only a section header and two keys. allLines
						// still holds those short lines at this point and keeps them unless
						// formatacao.ini replaces them below.
						if (allLines.Length <= 3)
						{
							file = false;
						}
					}

					if (!file)
					{
						// voltarformatacao comes from the dynamic ViewBag. Null or true lets the
						// component fall back to formatacao.ini; any other value, such as false,
						// skips the component entirely, so it produces no rules at all, not even
						// title rules.
						if (ViewBag.voltarformatacao != null && ViewBag.voltarformatacao != true)
						{
							continue;
						}
						else
						{
							// If formatacao.ini does not exist either, allLines is left as it was,
							// so the lookups below run on whatever an earlier step or iteration
							// stored there.
							if (System.IO.File.Exists(path + "/formatacao.ini"))
							{
								// The general file is searched with the same section
								// dashboardId_componenteId as a component file, so it can hold
								// per-component sections that serve components lacking a usable
								// file of their own.
								allLines = System.IO.File.ReadAllLines(path + "/formatacao.ini", Encoding.UTF8);
							}
						}
					}
					// Holds this component's rules only; it joins the shared output after the type
					// blocks, so a continue earlier in the iteration leaves nothing half-written.
					var row = new System.Text.StringBuilder();
					// Master switch for dashboard-wide overrides. Every use below compares it with
					// the exact lower-case text true, so True or TRUE leave all general values
					// unused, e.g. a general title colour is ignored unless the switch reads true.
					var ativarconfiguracaogeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "ativar-configuracao-geral-componente-geral", "").Trim();
					var imagemModoComponenteGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "modo-image-background", "").Trim();

					#region title-font-color
					// Component title colour from key title-font-color. Each lookup passes an
					// empty default and trims the result, so a value made only of spaces counts as
					// not set in the emptiness checks below.
					var titlefontcolor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color", "").Trim();
					var titleFontcolorGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-font-color-geral", "").Trim();
					// Title keys follow a replace rule: with the switch on and a non-empty general
					// value, the general value wins even over a value the component set. Example:
					// component #ff0000 and general #333333 give #333333; an empty general value
					// leaves #ff0000.
					if (!string.IsNullOrEmpty(titleFontcolorGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontcolor = titleFontcolorGeral;
					}
					#endregion title-font-color

					#region title-font-size
					var titlefontsize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size", "").Trim();
					// Title size follows the same replace rule with
					// component-title-font-size-geral. The value is later written with px
					// appended, so it is expected as a bare number, e.g. 14 becomes 14px.
					var titleFontSizeGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-font-size-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleFontSizeGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontsize = titleFontSizeGeral;
					}
					#endregion title-font-size

					#region tamanho-mobile
					// Mobile height has no dashboard-wide counterpart and is used only when the
					// request marks the client as mobile; the text box block reads this same
					// variable again.
					var tamanhoMobilePixels = rreadv1(allLines, dashboardId + "_" + componenteId, "tamanho-mobile", "").Trim();
					#endregion

					#region title-font-italic
					var titlefontitalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic", "").Trim();
					// General italic for titles replaces the component value, so a general false
					// turns off italics that a component had asked for.
					var titleFontItalicGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-font-italic-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleFontItalicGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontitalic = titleFontItalicGeral;
					}
					#endregion title-font-italic

					#region title-font-bold
					var titlefontbold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold", "").Trim();
					// Bold follows the replace rule too. The value later goes through
					// Boolean.Parse, which accepts true or false in any letter case and throws
					// FormatException on any other text, which ends the whole request with an
					// error rather than skipping the key.
					var titleFontBoldGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-font-bold-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleFontBoldGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontbold = titleFontBoldGeral;
					}
					#endregion title-font-bold

					#region title-font-underline
					var titlefontunderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline", "").Trim();
					// Underline uses component-title-font-underline-geral with the same replace
					// rule and is later parsed the same way as bold and italic.
					var titleFontUnderlineGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-font-underline-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleFontUnderlineGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontunderline = titleFontUnderlineGeral;
					}
					#endregion title-font-underline

					#region title-font-color-background
					var titlefontcolorbackground = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background", "").Trim();
					// Title bar background: the general key here is
					// component-color-background-geral, which the card block also uses as the
					// fallback for its body colour, so one general value can colour both the title
					// bar and card bodies.
					var titleBackgroundColorGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-color-background-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleBackgroundColorGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontcolorbackground = titleBackgroundColorGeral;
					}
					#endregion title-font-color-background

					#region title-font-center
					var titlefontcenter = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-center", "").Trim();
					// Centering differs from the replace rule: the general value is taken only
					// when it parses to true. So a general false never switches off centering set
					// on the component; component true with general false stays centred, while
					// component empty with general true becomes centred.
					var titleColorCenterGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-centralizar-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleColorCenterGeral) && Boolean.Parse(titleColorCenterGeral) && ativarconfiguracaogeral == "true")
					{
						titlefontcenter = titleColorCenterGeral;
					}
					#endregion title-font-center

					#region title-font-color DashboardComponenteTitulos
					// Title text lives in the caption toolbar item content, and each title rule
					// targets that element inside the component. Every declaration carries
					// !important, which outranks non-important declarations whatever their
					// specificity.
					if (!string.IsNullOrEmpty(titlefontcolor))
					{
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
						row.AppendFormat("color:{0} !important;", titlefontcolor);
						row.Append("}");
					}
					#endregion title-font-color

					#region title-font-size DashboardComponenteTitulos
					if (!string.IsNullOrEmpty(titlefontsize))
					{
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
						// Worked example: title-font-size 16 yields the rule body font-size:16px
						// !important; on the title content element.
						row.AppendFormat("font-size:{0}px !important;", titlefontsize);
						row.Append("}");
					}
					#endregion title-font-size

					#region title-font-italic DashboardComponenteTitulos
					// Italics are written only when the value parses to true; false writes
					// nothing, leaving whatever style the dashboard theme gives.
					if (!string.IsNullOrEmpty(titlefontitalic) && Boolean.Parse(titlefontitalic))
					{
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
						row.AppendFormat("font-style:{0} !important;", "italic");
						row.Append("}");
					}

					if (!string.IsNullOrEmpty(titlefontitalic) && Boolean.Parse(titlefontitalic))
					{
						// Whenever title italics are on, a second rule adds 5px right padding to
						// the divs inside the title content element.
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content div {");
						row.AppendFormat("padding-right:5px !important;");
						row.Append("}");
					}
					#endregion title-font-italic DashboardComponenteTitulos

					#region title-font-bold DashboardComponenteTitulos
					// Bold title text, written only when the value parses to true.
					if (!string.IsNullOrEmpty(titlefontbold) && Boolean.Parse(titlefontbold))
					{
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
						row.AppendFormat("font-weight:{0} !important;", "bold");
						row.Append("}");
					}
					#endregion title-font-bold DashboardComponenteTitulos

					#region title-font-underline DashboardComponenteTitulos
					// Underlined title text, written only when the value parses to true.
					if (!string.IsNullOrEmpty(titlefontunderline) && Boolean.Parse(titlefontunderline))
					{
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-toolbar-item-content {");
						row.AppendFormat("text-decoration:{0} !important;", "underline");
						row.Append("}");
					}
					#endregion title-font-underline DashboardComponenteTitulos							

					#region title-icon-color
					var titleIconColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-icon-color", "").Trim();
					// Caption button icon colour, with the replace rule and general key
					// component-title-color-icon-geral.
					var titleIconColorGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-icon-geral", "").Trim();
					if (!string.IsNullOrEmpty(titleIconColorGeral) && ativarconfiguracaogeral == "true")
					{
						titleIconColor = titleIconColorGeral;
					}
					#endregion title-icon-color

					#region title-icon-color DashboardComponenteTitulos
					if (!string.IsNullOrEmpty(titleIconColor))
					{
						// The button icons are SVG, so the colour is written both as color and as
						// fill: fill paints SVG shapes, and color reaches any part drawn with
						// currentColor.
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar .dx-button svg {");
						row.AppendFormat("color:{0} !important;", titleIconColor);
						row.AppendFormat("fill:{0} !important;", titleIconColor);
						row.Append("}");
					}
					#endregion title-icon-color DashboardComponenteTitulos

					#region title-font-center DashboardComponenteTitulos
					if (!string.IsNullOrEmpty(titlefontcenter) && Boolean.Parse(titlefontcenter))
					{
						// Centering writes three rules: the toolbar items container gets auto
						// margins, the before section takes full width with centred text, and the
						// after section is right aligned.
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-toolbar-items-container {");
						row.AppendFormat("margin:auto !important;");
						row.Append("}");
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-toolbar-before {");
						row.AppendFormat("margin:auto !important;");
						row.AppendFormat("width:100% !important;");
						row.AppendFormat("text-align:center !important;");
						row.Append("}");

						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-toolbar-after {");
						row.AppendFormat("text-align:right !important;");
						row.Append("}");
					}
					#endregion title-font-center DashboardComponenteTitulos

					#region title-font-color-background DashboardComponenteTitulos
					if (!string.IsNullOrEmpty(titlefontcolorbackground))
					{
						// Title bar background on the whole caption toolbar. Later blocks write
						// rules with the identical selector (transparency, extend-to-title,
						// images), and among equal !important rules with identical selectors the
						// one written later wins.
						row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
						row.AppendFormat("background-color:{0} !important;", titlefontcolorbackground);
						row.Append("}");
					}
					#endregion title-font-color-background DashboardComponenteTitulos

					#region title-font-color-conteudo
					// Content text colour read once here; only the card block uses this variable,
					// while the other type blocks read the same key again into their own locals.
					var fontcolorconteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
					#endregion title-font-color-conteudo

					#region title-font-bold-conteudo
					var fontBoldConteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
					#endregion title-font-bold-conteudo

					#region title-font-italic-conteudo
					var fontItalicConteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
					#endregion title-font-italic-conteudo

					#region title-font-underline-conteudo
					var fontUnderlineConteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
					#endregion title-font-underline-conteudo

					#region title-font-size-conteudo
					var fontSizeConteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
					#endregion title-font-size-conteudo

					#region title-font-color-background-conteudo
					var fontColorBackgroundConteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-conteudo", "").Trim();
					var titleBackgroundColorGeralConteudo = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
					// Content background follows a fill-in rule, not the replace rule: the general
					// component-title-color-background-geral value is used only when the component
					// left the key empty. Example: component #ffffff stays #ffffff even with a
					// general value set, while an empty component value takes the general one.
					if (!string.IsNullOrEmpty(titleBackgroundColorGeralConteudo) && string.IsNullOrEmpty(fontColorBackgroundConteudo) && ativarconfiguracaogeral == "true")
					{
						fontColorBackgroundConteudo = titleBackgroundColorGeralConteudo;
					}
					#endregion title-font-color-background-conteudo

					#region componente-image-background
					// Background image file name; each type block prefixes it with images/ to form
					// a relative url inside the CSS, so the file is resolved relative to the page
					// or stylesheet that uses it.
					var ImageComponenteDashboard = rreadv1(allLines, dashboardId + "_" + componenteId, "componente-image-background", "").Trim();
					// Image mode: default or empty adds the fixed attachment keyword to the
					// background shorthand; any other value, e.g. scroll, adds no keyword, which
					// leaves the shorthand's default attachment.
					var ImageComponenteDashboardModo = rreadv1(allLines, dashboardId + "_" + componenteId, "componente-modo-image-background", "").Trim();
					// When this reads exactly true, the image goes on the outer layout item
					// container, which includes the title bar; otherwise it goes on the inner
					// dashboard item only.
					var AplicarbackgroundImageGeralTitulo = rreadv1(allLines, dashboardId + "_" + componenteId, "apply-background-image-title", "").Trim();
					#endregion componente-image-background

					#region height-mobile (altura)
					// Mobile height: the CSS fixes both min-height and height of the component's
					// item container, and a script repeats the height on the enclosing standalone
					// item.
					if (!string.IsNullOrEmpty(tamanhoMobilePixels))
					{
						if (dados.isMobile == true)
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("min-height:{0}px !important;", tamanhoMobilePixels);
							row.AppendFormat("height:{0}px !important;", tamanhoMobilePixels);
							row.Append("}");

							// The script waits 8000 ms, then sets the inline style of the
							// dashboard-standalone-item that contains this component.
							// attr('style') replaces any inline style already there. Example:
							// tamanho-mobile 420 gives min-height:420px and height:420px in CSS,
							// plus height: 420px !important set by the script.
							javascriptMinHeightSize.Append("setTimeout(function () { $(\"dashboard-standalone-item:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'height: " + tamanhoMobilePixels + "px !important'); }, 8000);");
						}
					}
					#endregion height-mobile (altura)

					#region backgroundCustomItemTransparecy
					// Custom items go through this transparency pass before the type blocks, with
					// case-insensitive comparisons, so True and true both count here; the custom
					// item block further down adds its own transparency rules as well.
					if (componenteId.Contains("customItemDashboardItem"))
					{
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						// The general transparency value replaces the component value whenever the
						// switch is on and the general value is non-empty, even when that general
						// value is false.
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						// The general title setting is taken only when it is not exactly False; a
						// lower-case false still replaces the component value. Here that makes no
						// difference, since the check below treats false in any case the same as
						// empty.
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						// customItemDashboardItem
						if (String.Equals(backgroundtransparency, "true", StringComparison.OrdinalIgnoreCase))
						{
							// The title bar is cleared unless the title setting holds something
							// other than empty or false; e.g. true keeps the title bar's own
							// background while the body becomes transparent.
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || String.Equals(backgroundtransparencyTitle, "false", StringComparison.OrdinalIgnoreCase))
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.Append("background-color:transparent !important;");
								row.Append("}");
							}

							// One rule clears background, shadow and border colour both on the
							// element carrying the attribute and on matching containers nested
							// inside it, at the dashboard item and layout item levels.
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item-container,");
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-layout-item-container {");
							row.Append("background-color:transparent !important;");
							row.Append("box-shadow:none !important;");
							row.Append("border-color:transparent !important;");
							row.Append("}");
						}
					}
					#endregion

					//CARDVIEW DashboardComponenteCardItem
					if (componenteId.Contains("cardDashboardItem"))
					{
						#region indicator-text-positive-color / indicator-text-negative-color / indicator-text-none-color-conteudo
						// Card items: the content colour goes on the none-color and default-color
						// card item classes; only these two classes receive it.
						if (!string.IsNullOrEmpty(fontcolorconteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-none-color {");
							row.AppendFormat("color:{0} !important;", fontcolorconteudo);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-default-color {");
							row.AppendFormat("color:{0} !important;", fontcolorconteudo);
							row.Append("}");

						}
						#endregion

						#region background-none-color-conteudo
						// Card body background uses the fill-in content value computed earlier and
						// is written on the flex card layout and its scrollable wrapper.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-flex-card-layout {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion

						#region title-font-* (indicadorCardview)
						// Each type block repeats the transparency lookup into its own locals with
						// the same replace rule. Unlike the custom item pass, the checks below
						// compare case-sensitively, so only lower-case true enables transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						// Trace: a component value of True with a capital T fails this exact
						// comparison and emits no transparency rules here, yet the
						// case-insensitive check before the body colour still treats it as on and
						// suppresses the colour.
						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							// The title bar is cleared when the title setting is empty or exactly
							// false; False with a capital F does not match, so the title bar keeps
							// its background.
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							// Card transparency clears the container, the card layout and the grid
							// parts that may appear in the item, including header cells, rows view
							// and total footer.
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-flex-card-layout {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");


							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid>.dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid>.dx-datagrid-rowsview {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid>.dx-datagrid-total-footer {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// A final multi-selector rule reaches the card view, its panel, the
							// cards, the scroll holder, wrapper and layout content, so no inner
							// layer keeps a background.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-card-view,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-card-view-panel,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-cardItem,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-card-scrollable-holder,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-flex-card-layout-content {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						// Card body colour from color-background. Unlike the other types, its
						// dashboard-wide fallback is component-color-background-geral, the same
						// key used for title bars, and it only fills an empty component value.
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						// The body colour is skipped when transparency is on (compared
						// case-insensitively here), so in cards transparency wins over a body
						// colour; the other types write both and let rule order decide.
						if (!string.IsNullOrEmpty(colorBackground) && !String.Equals(backgroundtransparency, "true", StringComparison.OrdinalIgnoreCase))
						{
							// With extend-background-color-to-title exactly true, the title bar
							// takes the body colour too; e.g. color-background #223344 then
							// colours both title bar and body.
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							// Body colour goes on the item container, grid, scrollable content,
							// card layout and scrollable wrapper, the same layers that
							// transparency clears.
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-flex-card-layout {");
							row.AppendFormat("background-color:{0} !important;", colorBackground);
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", colorBackground);
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// With an image, the card layers are cleared so the picture shows. These
						// rules follow the colour rules with identical selectors, so transparent
						// wins when both a colour and an image are set.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-flex-card-layout {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// Title-inclusive image: placed on the layout item container and, for
							// cards only, also on the standalone item; both stretch to 100% by
							// 100%, centred and without repeat.
							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								// Example: image fundo.png with mode default gives background:
								// url(images/fundo.png) no-repeat fixed !important, followed by
								// the size, repeat and position declarations.
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-standalone-item {");
								var ImageComponenteDashboardPath2 = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath2);
								row.Append("}");

								// Only when no body colour exists is the title bar cleared here,
								// so with a colour set the title bar keeps whatever the earlier
								// rules gave it.
								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								// Without the title option the image sits on the direct child
								// dashboard item, so the title bar keeps its own background.
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion

						#region indicator-font-bold
						// Card value text styling re-reads the content keys; bold, italic,
						// underline and size all target the same two value classes as the content
						// colour.
						var indicatorfontbold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(indicatorfontbold) && Boolean.Parse(indicatorfontbold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-none-color {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-default-color {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion indicator-font-bold

						#region indicator-font-italic
						// Italic card values; unlike titles, no padding rule is added here.
						var indicatorfontitalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(indicatorfontitalic) && Boolean.Parse(indicatorfontitalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-none-color {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-default-color {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");
						}
						#endregion indicator-font-italic

						#region indicator-font-underline
						// Underlined card values, written only on a parsed true.
						var indicatorfontunderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(indicatorfontunderline) && Boolean.Parse(indicatorfontunderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-none-color {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-default-color {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion indicator-font-underline

						#region indicator-font-size
						// Card value size in px, e.g. 20 gives font-size:20px on both value
						// classes.
						var indicatorfontsize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(indicatorfontsize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-none-color {");
							row.AppendFormat("font-size:{0}px !important;", indicatorfontsize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-carditem-default-color {");
							row.AppendFormat("font-size:{0}px !important;", indicatorfontsize);
							row.Append("}");
						}
						#endregion indicator-font-size
					}
					//GAUGE DashboardComponenteGauge
					if (componenteId.Contains("gaugeDashboardItem"))
					{
						var arquivo = pathformat(dashboardId);
						arquivo = arquivo + "/" + componenteId + ".ini";
						arquivo = arquivo.Replace("\\", "/");

						#region backgroundCardTituloComponente
						// Gauge components: content background goes only on the scrollable
						// wrapper, and no content text keys are read for gauges.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region backgroundtransparency
						// Gauge transparency: replace rule for the general value, then
						// case-sensitive comparisons below.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						// Only the item container and scrollable content are cleared for gauges,
						// besides the optional title bar.
						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						// From here on, every type except cards uses
						// component-title-color-background-geral as the fallback for
						// color-background, the same key as the content background fill-in, and
						// writes the body colour even when transparency is on.
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						// These colour rules follow the transparency rules with identical
						// selectors, so a gauge with both set ends with the colour on its
						// container and scrollable content.
						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// The image clears the same two layers again; written last, transparent
						// beats both earlier settings for those selectors.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion

						// ocultar-indicador-subvalor-gauge exactly true hides the gauge subvalue
						// indicators with display:none.
						var ocultarindicadorgauge = rreadv1(allLines, dashboardId + "_" + componenteId, "ocultar-indicador-subvalor-gauge", "").Trim();
						if (!string.IsNullOrEmpty(ocultarindicadorgauge) && ocultarindicadorgauge == "true")
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxg-subvalue-indicators {");
							row.AppendFormat("display:none !important;");
							row.Append("}");
						}
					}
					//GRIDVIEW DashboardComnponenteGridview
					if (componenteId.Contains("gridDashboardItem"))
					{
						#region titulo-tabela-font-bold
						// Grid components: the keys ending in -titulo-tabela style column header
						// text, and the keys ending in -conteudo style rows, master-detail labels
						// and summaries.
						var tituloTabelaFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontBold) && Boolean.Parse(tituloTabelaFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td .dx-datagrid-text-content {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion titulo-tabela-font-bold	

						#region titulo-tabela-font-italic
						// Header italics, written only on a parsed true, with no padding rule for
						// grids.
						var tituloTabelaFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontItalic) && Boolean.Parse(tituloTabelaFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td .dx-datagrid-text-content {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");
						}
						#endregion titulo-tabela-font-italic

						#region titulo-tabela-font-underline
						var tituloTabelaFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontUnderline) && Boolean.Parse(tituloTabelaFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td .dx-datagrid-text-content {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion titulo-tabela-font-underline

						#region titulo-tabela-font-size
						// Header text size in px on the header text content.
						var tituloTabelaFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td .dx-datagrid-text-content {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");
						}
						#endregion titulo-tabela-font-size

						#region titulo-tabela-font-color
						// Header text colour on the header text content.
						var tituloTabelaFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td .dx-datagrid-text-content {");
							row.AppendFormat("color:{0} !important;", tituloTabelaFontColor);
							row.Append("}");
						}
						#endregion titulo-tabela-font-color

						#region titulo-tabela-background-color
						var tituloTabelaBackgroundColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaBackgroundColor))
						{
							// Header background goes on the header table rows rather than the text
							// content.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");
						}
						#endregion titulo-tabela-background-color

						#region titulo-tabela-align
						// The alignment text is inserted as is into text-align on every header
						// cell, e.g. center gives text-align:center !important.
						var tituloTabelaAlign = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-align-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaAlign))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("text-align:{0} !important;", tituloTabelaAlign);
							row.Append("}");
						}
						#endregion titulo-tabela-align

						#region tabela-content-font-bold
						// Content bold reaches four targets: scrollable content, the data table in
						// the wrapper, master-detail field labels and summary items.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper .dx-datagrid-table {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-summary-item {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						// Content italics cover the same targets as bold and add 5px right padding
						// to divs inside scrollable content, master-detail labels and summary
						// items.
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper .dx-datagrid-table {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-summary-item {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-summary-item div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						// Underline uses scrollable content, master-detail labels and summary
						// items, without the data table selector that bold and italics use.
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-summary-item {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						// Content size is spread over eight selectors, from the scrollable content
						// to the rows view and total footer; e.g. 12 gives font-size:12px on each.
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper .dx-datagrid-table {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-total-footer {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-table {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] dx-datagrid-table-fixed {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						// Content colour goes on the same kinds of targets as size plus summary
						// items.
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper .dx-datagrid-table {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell .dx-field-item-label-text {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-summary-item {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "']  .dx-datagrid-table {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-table-fixed {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region tabela-content-background-color
						// Grid content background is read straight from the component key, so the
						// dashboard-wide fill-in kept in fontColorBackgroundConteudo does not
						// apply to grids.
						var contentFontBackgroundcolor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBackgroundcolor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-total-footer {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
						}
						#endregion --tabela-content-background-color

						#region tabela-content-horizontal-align
						// Horizontal alignment for data cells, master-detail cells, total footer
						// cells and summary items in footer rows; the value is inserted as is.
						var contentHorizontalAlign = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-align-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentHorizontalAlign))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content table tbody tr td {");
							row.AppendFormat("text-align:{0} !important;", contentHorizontalAlign);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-master-detail-cell table tbody tr td {");
							row.AppendFormat("text-align:{0} !important;", contentHorizontalAlign);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-total-footer table tbody tr td {");
							row.AppendFormat("text-align:{0} !important;", contentHorizontalAlign);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item table.dx-datagrid-table tr.dx-row.dx-footer-row .dx-datagrid-summary-item {");
							row.AppendFormat("text-align:{0} !important;", contentHorizontalAlign);
							row.Append("}");
						}
						#endregion tabela-content-horizontal-align

						#region backgroundtransparency
						// Grid transparency: same replace rule; the rule set below also clears the
						// rows view and headers, which only grids include.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							// Exact lower-case false or empty clears the title bar; anything else
							// keeps it.
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-caption-toolbar {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Grid body colour with fill-in from
						// component-title-color-background-geral when the component key is empty.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");

							// With a body colour, header cells and the rows view are made
							// transparent and lose their bottom border, so the colour set on the
							// grid shows through them.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.AppendFormat("border-bottom:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("background-color:transparent !important;");
							row.AppendFormat("border-bottom:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							// For grids the title bar is cleared whenever an image is set, before
							// the branch; the other types clear it only in the title-image branch
							// when no colour exists.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers table tbody tr td {");
							row.AppendFormat("background-color:transparent !important;");
							row.AppendFormat("border-bottom:transparent !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview {");
							row.AppendFormat("background-color:transparent !important;");
							row.AppendFormat("border-bottom:transparent !important;");
							row.Append("}");

							// Title-inclusive image for grids, on the layout item container only.
							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								// Image on the direct child dashboard item when the title option
								// is off.
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//PIVOT DashboardComponentePivotGrid
					if (componenteId.Contains("pivotDashboardItem"))
					{
						#region titulo-tabela-font-bold
						// Pivot components always write header rules: a parsed true gives bold,
						// otherwise an explicit normal weight is written, so pivot header weight
						// is always set by this code. Targets are row totals, the description area
						// and column header cells.
						var tituloTabelaFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontBold) && Boolean.Parse(tituloTabelaFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");
						}
						#endregion titulo-tabela-font-bold

						#region titulo-tabela-font-italic
						// Italic or explicit normal for the same three header targets; italics
						// also add 5px right padding on inner divs.
						var tituloTabelaFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontItalic) && Boolean.Parse(tituloTabelaFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td div {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");
						}
						#endregion titulo-tabela-italic

						#region titulo-tabela-font-underline
						// Underline or an explicit none for the three header targets.
						var tituloTabelaFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontUnderline) && Boolean.Parse(tituloTabelaFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("text-decoration:{0} !important;", "none");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("text-decoration:{0} !important;", "none");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("text-decoration:{0} !important;", "none");
							row.Append("}");
						}
						#endregion titulo-tabela-font-underline

						#region titulo-tabela-font-size
						// Header size is written only when set; there is no fallback size.
						var tituloTabelaFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");
						}
						#endregion titulo-tabela-font-size

						#region titulo-tabela-font-color
						// Header colour falls back to the literal #959595 when the key is empty,
						// so pivot headers always receive a colour rule.
						var tituloTabelaFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("color:{0} !important;", tituloTabelaFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("color:{0} !important;", tituloTabelaFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("color:{0} !important;", tituloTabelaFontColor);
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("color:{0} !important;", "#959595");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("color:{0} !important;", "#959595");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content td {");
							row.AppendFormat("color:{0} !important;", "#959595");
							row.Append("}");
						}
						#endregion titulo-tabela-font-color

						#region titulo-tabela-font-color-background
						// Header background on row totals, the description area and the column
						// area's scrollable content.
						var tituloTabelaBackgroundColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaBackgroundColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-description-cell {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-column-cell .dx-scrollable-content {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");
						}
						#endregion titulo-tabela-font-color-background

						#region tabela-content-font-bold
						// Content bold or explicit normal, on data area content, its grand totals
						// and the row area.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content  {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content  {");
							row.AppendFormat("font-weight:{0} !important;", "normal");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						// Content italic or explicit normal; italics add 5px right padding on
						// inner divs of the same areas.
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content {");
							row.AppendFormat("font-style:{0} !important;", "normal");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						// Content underline has no else branch, so no explicit none is written for
						// pivot content.
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						// Content size goes on the pivot grid container and on every table inside
						// the component.
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-pivotgrid-container {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] table {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						// Content colour falls back to the literal #333 for the data area, grand
						// totals and the last cells of the row area.
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content .dx-last-cell {");
							row.AppendFormat("color:{0} !important;", contentFontColor);
							row.Append("}");
						}
						else
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("color:{0} !important;", "#333");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal {");
							row.AppendFormat("color:{0} !important;", "#333");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content .dx-last-cell {");
							row.AppendFormat("color:{0} !important;", "#333");
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region tabela-content-background-color
						// Content background on data area, grand totals and row area, read from
						// the component key only.
						var contentFontBackgroundcolor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBackgroundcolor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-data-cell .dx-scrollable-content .dx-grandtotal{");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-area-row-cell .dx-scrollable-content {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
						}
						#endregion tabela-content-background-color

						#region backgroundtransparency
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						// Pivot transparency clears grand total and row total cells in each of
						// their combined class forms, the scrollable content and the pivot grid
						// itself.
						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal.dx-last-cell {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal.dx-row-total {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-pivotgrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						// The body colour uses the same pivot selectors as transparency and comes
						// after it, so the colour wins where both are set.
						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal.dx-last-cell {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal.dx-row-total {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-pivotgrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// The image clears those layers again, last, so transparent wins over
						// colour.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row-total.dx-grandtotal.dx-last-cell {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-grandtotal.dx-row-total {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-pivotgrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//CHARTDASHBOARD DashboardComponenteChart
					if (componenteId.Contains("chartDashboardItem"))
					{
						#region titulo-tabela-font-bold
						// Chart components: the header keys style the legend and both axes,
						// addressing SVG text elements.
						var tituloTabelaFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontBold) && Boolean.Parse(tituloTabelaFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion titulo-tabela-font-bold	

						#region titulo-tabela-font-italic	
						// Italic chart text adds padding rules for divs inside legend and axis
						// text.
						var tituloTabelaFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontItalic) && Boolean.Parse(tituloTabelaFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text div {");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion titulo-tabela-font-italic		

						#region titulo-tabela-font-underline
						var tituloTabelaFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontUnderline) && Boolean.Parse(tituloTabelaFontUnderline))
						{

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion titulo-tabela-font-underline

						#region titulo-tabela-font-size
						var tituloTabelaFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-titulo-tabela", "").Trim();
						// font-size-value sets the size of both the value and the argument axis
						// titles.
						var textvaluefontsize = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "font-size-value", ""));

						if (!string.IsNullOrEmpty(textvaluefontsize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-title text, ");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-title text {");
							row.AppendFormat("font-size:{0}px !important;", textvaluefontsize);
							row.Append("}");
						}

						// font-color-value colours only the value axis title, through fill because
						// the title is SVG text.
						var textvaluefontcolor = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "font-color-value", ""));

						if (!string.IsNullOrEmpty(textvaluefontcolor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-title text {");
							row.AppendFormat("fill:{0} !important;", textvaluefontcolor);
							row.Append("}");
						}

						// Header size for legend and axis label text in px.
						if (!string.IsNullOrEmpty(tituloTabelaFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("font-size:{0}px !important;", tituloTabelaFontSize);
							row.Append("}");
						}
						#endregion titulo-tabela-font-size

						#region titulo-tabela-font-color
						// SVG text takes its colour from fill, so the header colour is written as
						// fill rather than color.
						var tituloTabelaFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("fill:{0} !important;", tituloTabelaFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("fill:{0} !important;", tituloTabelaFontColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("fill:{0} !important;", tituloTabelaFontColor);
							row.Append("}");
						}
						#endregion titulo-tabela-font-color

						#region titulo-tabela-font-color-background
						// Header background written on legend and axis text elements.
						var tituloTabelaBackgroundColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-titulo-tabela", "").Trim();
						if (!string.IsNullOrEmpty(tituloTabelaBackgroundColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-arg-axis text {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-val-axis text {");
							row.AppendFormat("background-color:{0} !important;", tituloTabelaBackgroundColor);
							row.Append("}");
						}
						#endregion titulo-tabela-font-color-background

						#region tabela-content-font-bold
						// Content keys style data labels, the text inside .dxc-labels.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("fill:{0} !important;", contentFontColor);
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region tabela-content-background-color
						// Content background is written on label text and, through a second rule,
						// as the fill of the rect behind each label, together with transform
						// translate(0, 0).
						var contentFontBackgroundcolor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBackgroundcolor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels text {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels rect {");
							row.AppendFormat("transform: translate(0, 0); fill:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
						}
						#endregion tabela-content-background-color

						#region tabela-marker-background-color
						// color-marcador-background also fills the label rect; written after the
						// content background with the same selector, it wins when both are set.
						var marcadorValor = rreadv1(allLines, dashboardId + "_" + componenteId, "color-marcador-background", "").Trim();
						if (!string.IsNullOrEmpty(marcadorValor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels rect {");
							row.AppendFormat("fill:{0} !important;", marcadorValor);
							row.Append("}");
						}
						#endregion tabela-marker-background-color

						#region legenda-color
						// cor-legenda-chart fills legend text; coming after the header colour rule
						// with the same selector, it wins for the legend.
						var corLegendaValor = rreadv1(allLines, dashboardId + "_" + componenteId, "cor-legenda-chart", "").Trim();
						if (!string.IsNullOrEmpty(corLegendaValor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-legend text {");
							row.AppendFormat("fill:{0} !important;", corLegendaValor);
							row.Append("}");
						}
						#endregion legenda-color

						#region moldura-color
						// color-moldura-chart strokes the chart border path and the value and
						// argument axis lines.
						var corMolduraValor = rreadv1(allLines, dashboardId + "_" + componenteId, "color-moldura-chart", "").Trim();
						if (!string.IsNullOrEmpty(corMolduraValor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item svg .dxc-border path {");
							row.AppendFormat("stroke:{0} !important;", corMolduraValor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item svg .dxc-axes-group .dxc-val-axis .dxc-val-line path {");
							row.AppendFormat("stroke:{0} !important;", corMolduraValor);
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item svg .dxc-axes-group .dxc-arg-axis .dxc-arg-line path {");
							row.AppendFormat("stroke:{0} !important;", corMolduraValor);
							row.Append("}");
						}
						#endregion moldura-color

						#region backgroundtransparency
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						// Chart transparency clears the container, any grid and the scrollable
						// content, plus the title bar unless kept.
						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						// Chart body colour on the same three layers, written after transparency.
						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Chart image, clearing the layers last so transparent wins.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//TREEMAPDASHBOARD DashboardComponenteTreeMap
					if (componenteId.Contains("treemapDashboardItem"))
					{
						#region tabela-content-font-bold
						// Tree map components: only content keys are read, applied to all SVG text
						// inside the tree map.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxtm-tree-map text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						// Italic tree map text; the padding declaration sits in the same rule.
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxtm-tree-map text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxtm-tree-map text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						// Tree map text size in px.
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxtm-tree-map text {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						// Tree map text colour through fill.
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxtm-tree-map text {");
							row.AppendFormat("fill:{0} !important;", contentFontColor);
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region backgroundtransparency
						// Tree map transparency, replace rule then case-sensitive checks.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Tree map body colour with the title-colour general fill-in.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Tree map image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//PIECHARTDASHBOARD DashboardComponentePieChart
					if (componenteId.Contains("pieDashboardItem"))
					{
						#region tabela-content-font-bold
						// Pie components style text inside the labels group.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{

							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						// Pie label size in px.
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						// Pie label colour through fill.
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("fill:{0} !important;", contentFontColor);
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region tabela-content-background-color
						// Content background goes on label text and, through a second rule, as the
						// fill of the rects in the labels group.
						var contentFontBackgroundcolor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBackgroundcolor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group text {");
							row.AppendFormat("background-color:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels-group rect {");
							row.AppendFormat("transform: translate(0, 0); fill:{0} !important;", contentFontBackgroundcolor);
							row.Append("}");
						}
						#endregion tabela-content-background-color

						#region tabela-marker-background-color
						// The marker background targets .dxc-labels rect, a different class from
						// the labels group used just above.
						var marcadorValor = rreadv1(allLines, dashboardId + "_" + componenteId, "color-marcador-background", "").Trim();
						if (!string.IsNullOrEmpty(marcadorValor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dxc-labels rect {");
							row.AppendFormat("fill:{0} !important;", marcadorValor);
							row.Append("}");
						}
						#endregion tabela-marker-background-color

						#region backgroundtransparency
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Pie body colour, written after transparency.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region piechart-alignvertical
						// Vertical alignment makes the widget viewer table a CSS table and its row
						// a table cell; C gives middle, and any other non-empty value gives top,
						// e.g. T yields vertical-align: top.
						var alignVertcPie = rreadv1(allLines, dashboardId + "_" + componenteId, "align-vertical-pie-chart", "").Trim();
						if (!string.IsNullOrEmpty(alignVertcPie))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollview-content .dx-widget-viewer-container .widget-viewer-table {");
							row.AppendFormat("display: table; !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollview-content .dx-widget-viewer-container .widget-viewer-table .widget-viewer-row {");
							row.AppendFormat("display: table-cell; !important;");

							if (alignVertcPie.Equals("C"))
							{
								row.AppendFormat("vertical-align: middle !important;");
							}
							else
							{
								row.AppendFormat("vertical-align: top !important;");
							}

							row.Append("}");
						}

						#endregion piechart-alignvertical


						#region backgroundCardTituloComponenteImagem
						// Pie image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//SCATTERCHARTDASHBOARD DashboardComponenteScatterChart
					if (componenteId.Contains("scatterChartDashboardItem"))
					{
						#region backgroundtransparency
						// Scatter charts only get background settings: transparency, colour and
						// image.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}
						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Scatter body colour with the title-colour general fill-in.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Scatter image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//FUNIL DashboardComponenteCustomItem
					if (componenteId.Contains("customItemDashboardItem"))
					{
						#region tabela-content-font-bold
						// Custom items matched here already went through the earlier transparency
						// pass, so both sets of rules are emitted. Content keys target SVG text
						// under elements whose id starts with d3-funnel-.
						var contentFontBold = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontBold) && Boolean.Parse(contentFontBold))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] [id^='d3-funnel-'] text {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}
						#endregion tabela-content-font-bold

						#region tabela-content-font-italic
						var contentFontItalic = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontItalic) && Boolean.Parse(contentFontItalic))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] [id^='d3-funnel-'] text {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.AppendFormat("padding-right:5px !important;");
							row.Append("}");
						}
						#endregion tabela-content-font-italic

						#region tabela-content-font-underline
						var contentFontUnderline = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-underline-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontUnderline) && Boolean.Parse(contentFontUnderline))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] [id^='d3-funnel-'] text {");
							row.AppendFormat("text-decoration:{0} !important;", "underline");
							row.Append("}");
						}
						#endregion tabela-content-font-underline

						#region tabela-content-font-size
						// Funnel text size in px.
						var contentFontSize = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontSize))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] [id^='d3-funnel-'] text {");
							row.AppendFormat("font-size:{0}px !important;", contentFontSize);
							row.Append("}");
						}
						#endregion tabela-content-font-size

						#region tabela-content-font-color
						var contentFontColor = rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(contentFontColor))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] [id^='d3-funnel-'] text {");
							row.AppendFormat("fill:{0} !important;", contentFontColor);
							row.Append("}");
						}
						#endregion tabela-content-font-color

						#region backgroundCardTituloComponente
						// Content background on the scrollable wrapper of the custom item.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region backgroundtransparency
						// Custom item transparency again, here with case-sensitive comparisons.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								// When the title bar is not kept, one long rule strips background,
								// image and shadow from the item, grid, scroll, row, button and
								// toolbar elements, and a second one from text editor parts.
								row.Append("[data-layout-item-name='" + componenteId + "'],");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item-content,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-widget,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-container,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-headers,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-rowsview,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid-content,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-container,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-header-row,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-data-row,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-row > td,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-button,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-button-content,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-toolbar,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-toolbar-items-container {");
								row.Append("background: transparent !important;");
								row.Append("background-color: transparent !important;");
								row.Append("background-image: none !important;");
								row.Append("box-shadow: none !important;");
								row.Append("}");

								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor-container,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dropdowneditor-input-wrapper,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-editor-cell .dx-texteditor,");
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor-input {");
								row.Append("background: transparent !important;");
								row.Append("background-color: transparent !important;");
								row.Append("background-image: none !important;");
								row.Append("box-shadow: none !important;");
								row.Append("}");
							}

							// Container and scrollable content are cleared whatever the title
							// setting.
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							//APLICAR TRANSPARENCIA NO HTML DO CUSTOM ITEM QUANDO PRESENTE

							string arquivoXmlPath = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardId + ".xml";
							// The dashboard XML is loaded for every transparent custom item;
							// XDocument.Load throws if the file is absent or not well-formed XML,
							// which ends the request with an error.
							XDocument doc = XDocument.Load(arquivoXmlPath);
							var customItem = doc.Descendants("CustomItem")
								.FirstOrDefault(x => (string)x.Attribute("ComponentName") == componenteId);

							// The first CustomItem element whose ComponentName equals this name
							// supplies CustomItemType; with no match the null-conditional leaves
							// the type null and neither branch below runs.
							var customItemType = (string)customItem?.Attribute("CustomItemType");
							if (customItemType != null)
							{
								// HtmlTemplate items clear the backgrounds of their ht- classes
								// and give fields a border colour of rgba(255,255,255,0.25).
								if (customItemType == "HtmlTemplate")
								{
									row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item-content,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-root,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-content,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-row,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-card,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-grid,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-field {");

									row.Append("background: transparent !important;");
									row.Append("background-color: transparent !important;");
									row.Append("background-image: none !important;");
									row.Append("box-shadow: none !important;");
									row.Append("}");

									row.Append("[data-layout-item-name='" + componenteId + "'] .ht-field {");
									row.Append("border-color: rgba(255,255,255,0.25) !important;");
									row.Append("}");
								}
							}

							// HEATMAP
							if (customItemType != null)
							{
								// HeatMap items clear the Highcharts container and background with
								// both fill and background-color, which covers SVG and HTML
								// elements alike.
								if (customItemType == "HeatMap")
								{
									row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
									row.Append("background-color:transparent !important;");
									row.Append("}");

									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
									row.Append("background-color:transparent !important;");
									row.Append("}");

									row.Append("[data-layout-item-name='" + componenteId + "'] .highcharts-container,");
									row.Append("[data-layout-item-name='" + componenteId + "'] .highcharts-background {");
									row.Append("fill:transparent !important;");
									row.Append("background-color:transparent !important;");
									row.Append("}");

									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item-content {");
									row.Append("background-color:transparent !important;");
									row.Append("}");
								}
							}
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Custom item body colour with the title-colour general fill-in.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Custom item image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//LISTBOX DashboardComponenteListBox
					if (componenteId.Contains("listBoxDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// List boxes: content background on the scrollable wrapper.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region title-font-size conteudo
						var titlefontsizeconteudo = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", ""));
						if (!string.IsNullOrEmpty(titlefontsizeconteudo))
						{
							// px and a trailing space are appended once here, so each rule below
							// reads like font-size:14px  !important;.
							titlefontsizeconteudo = titlefontsizeconteudo + "px ";
							// The content size reaches the title bar, container, scrollable
							// content, list items and select-all parts of the list.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-item {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-item-content {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-select-all {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-select-all-label {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item-content.dx-list-item-content {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-select-all {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-list-select-all * {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							// This rule has no component scope, so every list item content on the
							// page gets this list box's size; with several list boxes the last one
							// written wins.
							row.Append(".dx-item-content.dx-list-item-content {");
							row.AppendFormat("font-size:" + titlefontsizeconteudo + " !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-list .dx-item-content.dx-list-item-content {");
							row.Append("font-size: " + titlefontsizeconteudo + " !important;");
							row.Append("}");
						}
						#endregion title-font-size

						#region backgroundtransparency
						// List box transparency, replace rule then case-sensitive checks.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// Transparency also clears checkbox icons, checkboxes and their
							// containers inside the list.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-list-item .dx-checkbox-icon,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-list-item .dx-list-select-checkbox .dx-checkbox-icon,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-list-item .dx-checkbox-container .dx-checkbox-icon {");
							row.Append("background: transparent !important;");
							row.Append("background-color: transparent !important;");
							row.Append("background-image: none !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-list-item .dx-checkbox,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-list-item .dx-checkbox-container {");
							row.Append("background: transparent !important;");
							row.Append("background-color: transparent !important;");
							row.Append("background-image: none !important;");
							row.Append("box-shadow: none !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// List box body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// List box image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//IMAGE DashboardComponenteImagem 
					if (componenteId.Contains("imageDashboardItem"))
					{
						#region backgroundCardTituloComponente	
						// Image components only get background settings.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}

						#endregion backgroundCardTituloComponente

						#region --backgroundtransparency
						// Image component transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Image component body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Image component background picture handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//DatetimeFILTER DashboardComponenteDateFilter
					if (componenteId.Contains("dateFilterDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Date filters: background settings plus selection colour, padding and
						// height.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente	

						#region backgroundtransparency
						// Date filter transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Date filter body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Date filter image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion

						#region color-background-datefilter-selecionado
						// Background of the selected item in the date filter widget.
						var colorBackgroundSelecionado = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background-datefilter-selecionado", "").Trim();
						if (!string.IsNullOrEmpty(colorBackgroundSelecionado))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-date-filter-widget .dx-item-selected {");
							row.AppendFormat("background-color:" + colorBackgroundSelecionado + " !important;");
							row.Append("}");
						}
						#endregion

						#region columns datefilter - padding-top
						var possui_padding_top = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-top-conteudo", "").Trim();
						var possui_padding_right = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-right-conteudo", "").Trim();
						var possui_padding_bottom = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-bottom-conteudo", "").Trim();
						var possui_padding_left = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-left-conteudo", "").Trim();
						// Padding is written when any side is set; missing sides become 0, e.g.
						// top 5 and left 10 give padding:5px 0px 0px 10px.
						if (!string.IsNullOrEmpty(possui_padding_top) || !string.IsNullOrEmpty(possui_padding_right) || !string.IsNullOrEmpty(possui_padding_bottom) || !string.IsNullOrEmpty(possui_padding_left))
						{
							var padding_top = string.IsNullOrEmpty(possui_padding_top) ? "0" : possui_padding_top;
							var padding_right = string.IsNullOrEmpty(possui_padding_right) ? "0" : possui_padding_right;
							var padding_bottom = string.IsNullOrEmpty(possui_padding_bottom) ? "0" : possui_padding_bottom;
							var padding_left = string.IsNullOrEmpty(possui_padding_left) ? "0" : possui_padding_left;

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-date-filter-item {");
							row.AppendFormat("padding:{0}px {1}px {2}px {3}px !important;", padding_top, padding_right, padding_bottom, padding_left);
							row.Append("}");
						}
						#endregion

						#region columns height-conteudo
						// height-conteudo fixes the height of the element carrying the component
						// attribute, in px.
						var heightconteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "height-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(heightconteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] {");
							row.AppendFormat("height:{0}px !important;", heightconteudo);
							row.Append("}");
						}
						#endregion
					}
					//TEXTBOX DashboardComponenteTextBox
					if (componenteId.Contains("textBoxDashboardItem"))
                    {
						#region height-mobile (altura)
						// Text boxes repeat the mobile height handling, so on mobile they get the
						// container rule and the delayed script twice, once from the earlier
						// general section.
						if (!string.IsNullOrEmpty(tamanhoMobilePixels))
						{
							if (dados.isMobile == true)
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
								row.AppendFormat("min-height:{0}px !important;", tamanhoMobilePixels);
								row.AppendFormat("height:{0}px !important;", tamanhoMobilePixels);
								row.Append("}");

								javascriptMinHeightSize.Append("setTimeout(function () { $(\"dashboard-standalone-item:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'height: " + tamanhoMobilePixels + "px !important'); }, 8000);");
							}
						}
						#endregion height-mobile (altura)

						#region backgroundCardTituloComponente				
						// Text box content background on the scrollable wrapper.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente	

						#region backgroundtransparency
						// Text box transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Text box body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Text box image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion

						#region ocultar-exportar-texto
						// Hides the export button when the key is exactly True with a capital T;
						// lower-case true leaves it visible.
						var ocultarbotaoexportartexto = rreadv1(allLines, dashboardId + "_" + componenteId, "ocultar-botao-exportar-textbox", "").Trim();
						if (!string.IsNullOrEmpty(ocultarbotaoexportartexto) && ocultarbotaoexportartexto == "True")
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item.dx-toolbar-item.dx-toolbar-button .dx-dashboard-export {");
							row.AppendFormat("display:none !important;");
							row.Append("}");
						}
						#endregion

						#region ocultar-maximizar
						// Hides the maximize button under the same exact True comparison.
						var ocultarbotaomaximizartexto = rreadv1(allLines, dashboardId + "_" + componenteId, "ocultar-botao-maximizar-textbox", "").Trim();
						if (!string.IsNullOrEmpty(ocultarbotaomaximizartexto) && ocultarbotaomaximizartexto == "True")
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-item.dx-toolbar-item.dx-toolbar-button .dx-dashboard-maximize-item {");
							row.AppendFormat("display:none !important;");
							row.Append("}");
						}
						#endregion
					}
					//COMBOBOX DashboardComponenteComboBox
					if (componenteId.Contains("comboBoxDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Combo boxes: background settings, drop-down list styling, padding and
						// height.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{							
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente	

						#region backgroundtransparency 
						// Combo box transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							// Transparency clears the whole editor stack of the combo box: item,
							// widget, text editor, drop-down, select box and input container;
							// inputs and placeholder follow.
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-combobox-filter-item,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item-content,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-widget,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dropdowneditor,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-selectbox,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-editor-outlined,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor-container,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dropdowneditor-input-wrapper,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor-input-container {");
							row.Append("background: transparent !important;");
							row.Append("background-color: transparent !important;");
							row.Append("background-image: none !important;");
							row.Append("box-shadow: none !important;");
							row.Append("}");

							row.Append("[data-layout-item-name='" + componenteId + "'] input,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor-input,");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-placeholder {");
							row.Append("background: transparent !important;");
							row.Append("background-color: transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Combo box body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							// The body colour also reaches the outlined text editor so the field
							// matches the item.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Combo box image handling, also clearing the outlined editor.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion

						#region font-color-value

						// The drop-down list rules below carry no component scope, so they apply
						// to every select box popup list on the page, and the last combo box
						// written wins.
						var fonttitlecomboboxbold = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-bold-combobox-list", ""));
						var fonttitlecomboboxitalic = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-italic-combobox-list", ""));
						var fonttitlecomboboxcolor = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-combobox-list", ""));
						var fonttitlecomboboxsize = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-combobox-list", ""));
						var fonttitlecomboboxbackgroundcolor = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-color-background-combobox-list", ""));

						// Bold list entries only on a parsed true.
						if (!string.IsNullOrEmpty(fonttitlecomboboxbold) && Boolean.Parse(fonttitlecomboboxbold))
						{
							row.Append(".dx-dropdowneditor-overlay.dx-dropdownlist-popup-wrapper.dx-selectbox-popup-wrapper .dx-scrollview-content .dx-item-content.dx-list-item-content {");
							row.AppendFormat("font-weight:{0} !important;", "bold");
							row.Append("}");
						}

						if (!string.IsNullOrEmpty(fonttitlecomboboxitalic) && Boolean.Parse(fonttitlecomboboxitalic))
						{
							row.Append(".dx-dropdowneditor-overlay.dx-dropdownlist-popup-wrapper.dx-selectbox-popup-wrapper .dx-scrollview-content .dx-item-content.dx-list-item-content {");
							row.AppendFormat("font-style:{0} !important;", "italic");
							row.Append("}");
						}

						// List entry colour.
						if (!string.IsNullOrEmpty(fonttitlecomboboxcolor))
						{
							row.Append(".dx-dropdowneditor-overlay.dx-dropdownlist-popup-wrapper.dx-selectbox-popup-wrapper .dx-scrollview-content .dx-item-content.dx-list-item-content {");
							row.AppendFormat("color:{0} !important;", fonttitlecomboboxcolor);
							row.Append("}");
						}

						// List entry size in px.
						if (!string.IsNullOrEmpty(fonttitlecomboboxsize))
						{
							row.Append(".dx-dropdowneditor-overlay.dx-dropdownlist-popup-wrapper.dx-selectbox-popup-wrapper .dx-scrollview-content .dx-item-content.dx-list-item-content {");
							row.AppendFormat("font-size:{0}px !important;", fonttitlecomboboxsize);
							row.Append("}");
						}

						// Background of the popup's scroll view content.
						if (!string.IsNullOrEmpty(fonttitlecomboboxbackgroundcolor))
						{
							row.Append(".dx-dropdowneditor-overlay.dx-dropdownlist-popup-wrapper.dx-selectbox-popup-wrapper .dx-scrollview-content {");
							row.AppendFormat("background-color:{0} !important;", fonttitlecomboboxbackgroundcolor);
							row.Append("}");
						}
						#endregion

						#region columns datefilter - padding-top
						// Same padding rule as date filters, on the combo box filter item.
						var possui_padding_top = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-top-conteudo", "").Trim();
						var possui_padding_right = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-right-conteudo", "").Trim();
						var possui_padding_bottom = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-bottom-conteudo", "").Trim();
						var possui_padding_left = rreadv1(allLines, dashboardId + "_" + componenteId, "padding-left-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(possui_padding_top) || !string.IsNullOrEmpty(possui_padding_right) || !string.IsNullOrEmpty(possui_padding_bottom) || !string.IsNullOrEmpty(possui_padding_left))
						{
							var padding_top = string.IsNullOrEmpty(possui_padding_top) ? "0" : possui_padding_top;
							var padding_right = string.IsNullOrEmpty(possui_padding_right) ? "0" : possui_padding_right;
							var padding_bottom = string.IsNullOrEmpty(possui_padding_bottom) ? "0" : possui_padding_bottom;
							var padding_left = string.IsNullOrEmpty(possui_padding_left) ? "0" : possui_padding_left;

							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-combobox-filter-item {");
							row.AppendFormat("padding:{0}px {1}px {2}px {3}px !important;", padding_top, padding_right, padding_bottom, padding_left);
							row.Append("}");
						}
						#endregion

						#region columns height-conteudo
						// Combo box height in px.
						var heightconteudo = rreadv1(allLines, dashboardId + "_" + componenteId, "height-conteudo", "").Trim();
						if (!string.IsNullOrEmpty(heightconteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] {");
							row.AppendFormat("height:{0}px !important;", heightconteudo);
							row.Append("}");
						}
						#endregion
					}
					//BOUNDIMAGEDASHBOARD DashboardComponenteBoundImage
					if (componenteId.Contains("boundImageDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Bound image components: background settings only.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente	

						#region backgroundtransparency
						// Bound image transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Bound image body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Bound image picture handling, also clearing the outlined editor.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//GROUPDASHBOARD DashboardComponenteGroupSelectio
					if (componenteId.Contains("groupDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Group components: background settings that also reach nested child
						// items.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente	

						#region backgroundtransparency
						// Group transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							// Group transparency also clears any grid and the child containers of
							// nested items.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-layout-item-container .dx-dashboard-item-container .dx-dashboard-group-item-child {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Group body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							// The body colour also goes on child item containers inside the group.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-layout-item-container .dx-dashboard-item-container .dx-dashboard-group-item-child {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Group image handling, clearing the child containers too.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-datagrid {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-layout-item-container .dx-dashboard-item-container .dx-dashboard-group-item-child {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//TABCONTAINER DashboardComponenteTabContainerDashboardItem
					if (componenteId.Contains("tabContainerDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Tab containers: background settings.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region backgroundtransparency
						// Tab container transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Tab container body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Tab container image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//TABPAGE DashboardComponenteTabPage
					if (componenteId.Contains("dashboardTabPage"))
					{
						#region backgroundCardTituloComponente				
						// Tab pages: background settings plus scripts that style the surrounding
						// tabs container.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{							
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente
						
						#region backgroundtransparency
						// Tab page transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// The tabs container containing this page is found with :has and its
							// inline style replaced through attr('style'); when several statements
							// target the same container, the last one in javascript wins.
							javascriptMinHeightSize.Append("$(\".dx-dashboard-tabs-container:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'background-color: transparent !important');");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Tab page body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");						
							// With a body colour, the container's inline style becomes that
							// colour; these tab statements run without delay, unlike the mobile
							// height scripts.
							javascriptMinHeightSize.Append("$(\".dx-dashboard-tabs-container:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'background-color: " + colorBackground + " !important');");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Tab page image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// The image first makes the tabs container transparent; without the
							// title option a further statement then sets the image on it.
							javascriptMinHeightSize.Append("$(\".dx-dashboard-tabs-container:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'background-color: transparent !important');");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
								// The image script repeats the url, attachment keyword, size,
								// repeat and position used in the CSS rule.
								javascriptMinHeightSize.Append("$(\".dx-dashboard-tabs-container:has([data-layout-item-name='" + componenteId + "'])\").attr('style', 'background: url(" + ImageComponenteDashboardPath + ") no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important');");
							}
						}
						#endregion
					}
					//RANGE DashboardComponenteRangeFilter
					if (componenteId.Contains("rangeFilterDashboardItem"))
					{
						#region backgroundCardTituloComponente				
						// Range filters: background settings.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region backgroundtransparency
						// Range filter transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "false")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:transparent !important;");
								row.Append("}");
							}
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							// Transparency also clears the outlined text editor.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Range filter body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							// The body colour also reaches the outlined editor.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Range filter image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					//TREE DashboardComponenteDashboardTreeView
					if (componenteId.Contains("treeViewDashboardItem"))
					{

						#region backgroundCardTituloComponente				
						// Tree views: background settings plus content size.
						if (!string.IsNullOrEmpty(fontColorBackgroundConteudo))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-wrapper {");
							row.AppendFormat("background-color:{0} !important;", fontColorBackgroundConteudo);
							row.Append("}");
						}
						#endregion backgroundCardTituloComponente

						#region backgroundtransparency
						// Tree view transparency.
						var backgroundtransparency = rreadv1(allLines, dashboardId + "_" + componenteId, "background-transparency", "").Trim();
						var backgroundtransparencyGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-aplicar-background-transparency-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyGeral) && ativarconfiguracaogeral == "true")
						{
							backgroundtransparency = backgroundtransparencyGeral;
						}

						var backgroundtransparencyTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "remove-background-transparency-title", "").Trim();
						var backgroundtransparencyTitleGeral = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-remover-background-transparency-title-geral", "").Trim();
						if (!string.IsNullOrEmpty(backgroundtransparencyTitleGeral) && backgroundtransparencyTitleGeral != "False" && ativarconfiguracaogeral == "true")
						{
							backgroundtransparencyTitle = backgroundtransparencyTitleGeral;
						}

						if (!string.IsNullOrEmpty(backgroundtransparency) && backgroundtransparency == "true")
						{
							// Tree views clear the title bar when the title setting is empty or
							// exactly False with a capital F, the reverse casing of most other
							// blocks.
							if (string.IsNullOrEmpty(backgroundtransparencyTitle) || backgroundtransparencyTitle == "False")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.Append("background-color:transparent !important;");
								row.Append("}");
							}
							// Tree view transparency clears the outlined editor, container, tree
							// list, scrollable content, tree item, bottom view and headers.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-texteditor.dx-editor-outlined {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-treelist-container {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-item.dx-dashboard-tree-item {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-bordered-bottom-view {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-treelist-headers {");
							row.Append("background-color:transparent !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundBarRelatorioTitulo
						// Tree view body colour.
						var colorBackground = rreadv1(allLines, dashboardId + "_" + componenteId, "color-background", "").Trim();
						var titleBackgroundColorGeral2 = LerFormatacao(path + "/formatacao.ini", dashboardId, "component-title-color-background-geral", "").Trim();
						if (!string.IsNullOrEmpty(titleBackgroundColorGeral2) && string.IsNullOrEmpty(colorBackground) && ativarconfiguracaogeral == "true")
						{
							colorBackground = titleBackgroundColorGeral2;
						}

						if (!string.IsNullOrEmpty(colorBackground))
						{
							var ExtendBackgroundColorToTitle = rreadv1(allLines, dashboardId + "_" + componenteId, "extend-background-color-to-title", "").Trim();
							if (!string.IsNullOrEmpty(ExtendBackgroundColorToTitle) && ExtendBackgroundColorToTitle == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
								row.AppendFormat("background-color:" + colorBackground + " !important;");
								row.Append("}");
							}

							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							// The body colour also reaches the tree list container.
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-treelist-container {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:" + colorBackground + " !important;");
							row.Append("}");
						}
						#endregion

						#region tamanho-font-recursive
						var treefonttreerecursivesize = Trim(rreadv1(allLines, dashboardId + "_" + componenteId, "title-font-size-conteudo", ""));
						// Content size for tree views; interpolated strings are used, and {{ emits
						// a single brace that opens the rule.
						if (!string.IsNullOrEmpty(treefonttreerecursivesize))
						{
							// Size applies to header and data cells, text content, editor cells
							// and the selection column, with line-height reset to normal.
							row.Append($"[data-layout-item-name='{componenteId}'] .dx-treelist .dx-header-row > td,");
							row.Append($"[data-layout-item-name='{componenteId}'] .dx-treelist .dx-data-row > td,");
							row.Append($"[data-layout-item-name='{componenteId}'] .dx-treelist .dx-treelist-text-content,");
							row.Append($"[data-layout-item-name='{componenteId}'] .dx-treelist .dx-editor-cell,");
							row.Append($"[data-layout-item-name='{componenteId}'] .dx-treelist .dx-command-select {{");
							row.Append($"font-size:{treefonttreerecursivesize}px !important;");
							row.Append("line-height:normal !important;");
							row.Append("}");
						}
						#endregion

						#region backgroundCardTituloComponenteImagem
						// Tree view image handling.
						if (!string.IsNullOrEmpty(ImageComponenteDashboard))
						{
							row.Append("[data-layout-item-name='" + componenteId + "'].dx-dashboard-item-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-scrollable-content {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");
							row.Append("[data-layout-item-name='" + componenteId + "'] .dx-treelist-container {");
							row.AppendFormat("background-color:transparent !important;");
							row.Append("}");

							if (AplicarbackgroundImageGeralTitulo == "true")
							{
								row.Append("[data-layout-item-name='" + componenteId + "'].dx-layout-item-container {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");

								if (string.IsNullOrEmpty(colorBackground))
								{
									row.Append("[data-layout-item-name='" + componenteId + "'] .dx-dashboard-caption-toolbar {");
									row.AppendFormat("background-color:transparent !important;");
									row.Append("}");
								}
							}
							else
							{
								row.Append("[data-layout-item-name='" + componenteId + "'] > .dx-dashboard-item {");
								var ImageComponenteDashboardPath = "images/" + ImageComponenteDashboard;
								row.AppendFormat("background: url({0}) no-repeat " + (ImageComponenteDashboardModo == "default" || ImageComponenteDashboardModo == "" ? "fixed" : "") + " !important;background-size:100% 100% !important; background-repeat: no-repeat !important;background-position: center center !important;", ImageComponenteDashboardPath);
								row.Append("}");
							}
						}
						#endregion
					}
					// The finished component row joins the shared output only here, after all type
					// blocks.
					backgroundCssMobile.Append(row);
				}
			}
			// Both strings are empty when no component produced rules or scripts.
			css.css = backgroundCssMobile.ToString();
			css.javascript = javascriptMinHeightSize.ToString();
			return css;
		}


	
		// Reads a key of a section of the general formatting ini through LerConfiguracao, over
		// the lines of that file.
		private string LerFormatacao(string iniFile, string section, string searchKey, string chars = "")
		{
			// Every call re-reads the whole file from disk, and the action calls this at least
			// eleven times per component. A missing file yields a context with null lines.
			var configuracao = new ContextoFormatacao { vformatGeral = System.IO.File.Exists(iniFile) ? System.IO.File.ReadAllLines(iniFile, Encoding.Default) : null };
			// The result comes from LerConfiguracao, which receives the context by ref.
			return LerConfiguracao(iniFile, section, searchKey, chars, ref configuracao);
		}
}
}
