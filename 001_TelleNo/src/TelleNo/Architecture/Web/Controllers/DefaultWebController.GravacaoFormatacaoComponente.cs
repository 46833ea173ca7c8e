/*
 * Saves the display settings of one dashboard component that the browser posts.
 * SalvarComponenteFormatacao copies the fields of the posted Prop into locals and checks the
 * dashboard and component identifiers with NomeArquivoSimples. It then resolves the dashboard
 * folder through pathformat and passes each setting to wwrite as a key of the component's ini
 * file, in a section named from the dashboard and the component. Along the way it rewrites that
 * component's lines in a per-module prompt text file and its info memo file. Any exception goes to
 * grava_log, and the action never returns anything but null.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Net.Mail;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.AspNetCore.Reporting.ReportDesigner;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Web;
using DevExpress.XtraReports.Web.ReportDesigner;
using DevExpress.XtraReports.Web.QueryBuilder;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Data.Filtering;
using DevExpress.Data;
using System.Web;
using System.Data.SQLite;
using System.Linq;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.DirectoryServices;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using RestSharp;
using System.Text.Json;
using System.Data.SqlClient;
using System.Collections.Concurrent;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using System.Text.Encodings.Web;
using DevExpress.XtraReports.Parameters;
using ExcelDataReader;
using Hangfire.Storage;
using Hangfire;
using DevExpress.XtraCharts;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class DefaultWebController : BaseController
	{		
		
		/// <summary>
		/// POST action whose settings arrive as a JSON body bound to Prop. On each save, every ini
		/// key except componente-card-image-largura is written. A null or empty posted value is
		/// sent as string.Empty rather than skipped, so clearing a field reaches the file as a
		/// blank value. The prompt file and the memo file are also rewritten for the component. The
		/// result carries no status, so the caller cannot tell success from a logged failure.
		/// </summary>
		[HttpPost]		
		public string SalvarComponenteFormatacao([FromBody] Prop dados) 
		{
			// Each posted field is copied into a local. A string field the JSON omits arrives as
			// null, and an omitted bool arrives as false, which the writes below store as the
			// "off" form of that key.
			string path = dados.path;
			string componenteId = dados.componenteId;
			string dashboard = dados.dashboard;
			bool bold = dados.bold;
			bool italic = dados.italic;
			bool underline = dados.underline;
			string FontColor = dados.FontColor;
			string FontSize = dados.FontSize;
			string FontColorBackground = dados.FontColorBackground;
			// This second group has the same bold, italic, underline, colour, size and background
			// shape as the title fields above. It is stored under the same key names with the
			// suffix ENVIAR appended.
			bool boldENVIAR = dados.boldENVIAR;
			bool italicENVIAR = dados.italicENVIAR;
			bool underlineENVIAR = dados.underlineENVIAR;
			string FontColorENVIAR = dados.FontColorENVIAR;
			string FontSizeENVIAR = dados.FontSizeENVIAR;
			string FontColorBackgroundENVIAR = dados.FontColorBackgroundENVIAR;
			// This third group has the same shape and is stored under key names ending in LIMPAR.
			// It keeps the explicit true/false form for its flags.
			bool boldLIMPAR = dados.boldLIMPAR;
			bool italicLIMPAR = dados.italicLIMPAR;
			bool underlineLIMPAR = dados.underlineLIMPAR;
			string FontColorLIMPAR = dados.FontColorLIMPAR;
			string FontSizeLIMPAR = dados.FontSizeLIMPAR;
			string FontColorBackgroundLIMPAR = dados.FontColorBackgroundLIMPAR;
			
			// The Conteudo group is stored under keys ending in -conteudo. Its alignment comes
			// separately from fontAlignConteudo.
			bool boldConteudo = dados.boldConteudo;
			bool italicConteudo = dados.italicConteudo;
			bool underlineConteudo = dados.underlineConteudo;
			string FontColorConteudo = dados.FontColorConteudo;
			string FontSizeConteudo = dados.FontSizeConteudo;
			string FontColorBackgroundConteudo = dados.FontColorBackgroundConteudo;
			
			// The TituloTabela group is stored under keys ending in -titulo-tabela, with its own
			// alignment field.
			bool boldTituloTabela = dados.boldTituloTabela;
			bool italicTituloTabela = dados.italicTituloTabela;
			bool underlineTituloTabela = dados.underlineTituloTabela;
			string FontColorTituloTabela = dados.FontColorTituloTabela;
			string FontSizeTituloTabela = dados.FontSizeTituloTabela;
			string FontColorBackgroundTituloTabela = dados.FontColorBackgroundTituloTabela;
			
			string fontAlignConteudo = dados.fontAlignConteudo;
			string fontAlignTituloTabela = dados.fontAlignTituloTabela;

			// These are chart, grid, gauge, heat-map and image options. The booleans among them
			// store true or an empty string, not true/false, except centralizarTituloComponente,
			// which follows the explicit true/false form of the title flags.
			bool aplicarFundoTransparente = dados.aplicarFundoTransparente;
			string mostrarTotalGeralGrafico = dados.mostrarTotalGeralGrafico;
			string sufixoTotalGeralPieChart = dados.sufixoTotalGeralPieChart;
			string angulolabel = dados.angulolabel;
			string mostrarTotalGeralPieChart = dados.mostrarTotalGeralPieChart;
			string sufixoTotalGeralChart = dados.sufixoTotalGeralChart;
			string colorBackground = dados.colorBackground;
			string colorBackgroundMarcador = dados.colorBackgroundMarcador;
			string mostrarLegendaPieChart = dados.mostrarLegendaPieChart;
			string formatacaoLegendaPieChart = dados.formatacaoLegendaPieChart;
			string componenteColorIconTitle = dados.componenteColorIconTitle;
			string modoTamanhoImagemFundo = dados.modoTamanhoImagemFundo;
			bool aplicarImagemTitulo = dados.aplicarImagemTitulo;
			string colorBackgroundMolduraChart = dados.colorBackgroundMolduraChart;
			bool centralizarTituloComponente = dados.centralizarTituloComponente;
			string tempoRolagemScrollGrid = dados.tempoRolagemScrollGrid;
			bool aplicarRodizioScrollGrid = dados.aplicarRodizioScrollGrid;
			bool aplicarCorFundoTitulo = dados.aplicarCorFundoTitulo;
			string colorLegendaChart = dados.colorLegendaChart;
			string latitudePosicaoInicialMapaCalor = dados.latitudePosicaoInicialMapaCalor;
			string longitudePosicaoInicialMapaCalor = dados.longitudePosicaoInicialMapaCalor;
			string zoomPosicaoInicialMapaCalor = dados.zoomPosicaoInicialMapaCalor;
			bool removerFundoTransparenteTitulo = dados.removerFundoTransparenteTitulo;
			string pivotTextoTotalGeral = dados.pivotTextoTotalGeral;
			bool ocultarIndicadorSubValorGauge = dados.ocultarIndicadorSubValorGauge;
			bool removerCorPreenchimentoMapaCalor = dados.removerCorPreenchimentoMapaCalor;

			// Argument and value font flags and igualarmeta use the true-or-empty form when
			// written. Their sizes and colours are strings stored verbatim.
			bool fontBoldArgumento = dados.fontBoldArgumento;
			bool fontItalicArgumento = dados.fontItalicArgumento;
			bool fontBoldValor = dados.fontBoldValor;
			bool fontItalicValor = dados.fontItalicValor;
			bool igualarmeta = dados.igualarmeta;
			
			string colorBackgroundDateFilterSelecionado = dados.colorBackgroundDateFilterSelecionado;
			
			string textBotaoInformacaoComponente = dados.textBotaoInformacaoComponente;

			string formatacaoValorHeatmap = dados.formatacaoValorHeatmap;
			string casasDecimaisHeatMap = dados.casasDecimaisHeatMap;
			bool ocultarBotaoMaximizarTextbox = dados.ocultarBotaoMaximizarTextbox;
			
			bool ocultarBotaoExportarTextbox = dados.ocultarBotaoExportarTextbox;
			
			// Combobox list styling: bold and italic store true or an empty string, while colour,
			// size and background are strings.
			bool fontBoldComboboxList = dados.fontBoldComboboxList;
			bool fontItalicComboboxList = dados.fontItalicComboboxList;
			string fontColorComboboxList = dados.fontColorComboboxList;
			string fontSizeComboboxList = dados.fontSizeComboboxList;
			string fontColorBackgroundComboboxList = dados.fontColorBackgroundComboboxList;

			string defaultBackgroundColorMapaCalor = dados.defaultBackgroundColorMapaCalor;
			string defaultBorderColorMapaCalor = dados.defaultBorderColorMapaCalor;
			
			// These values are stored under keys that repeat their own local names (paginainicial,
			// twidth, tcolor, tcolorSelecionada, corescala, wescala).
			string paginainicial = dados.paginainicial;
			string twidth = dados.twidth;
			string tcolor = dados.tcolor;
			string tcolorSelecionada = dados.tcolorSelecionada;
			string corescala = dados.corescala;
			string wescala = dados.wescala;
	
			bool removerLegendaMapaCalor = dados.removerLegendaMapaCalor;
			
			string FontColorArgumento = dados.FontColorArgumento;
			string FontColorValor = dados.FontColorValor;
			
			string mostrarTotalStackedBarGrafico = dados.mostrarTotalStackedBarGrafico;
			string FontSizeArgumento = dados.FontSizeArgumento;
			string FontSizeValor = dados.FontSizeValor;
			// Validation and every file write sit inside this try, so a failure anywhere is logged
			// and swallowed. Writes that completed before the failure are not undone by this
			// method.
			try
			{
				// Both names later become parts of file and section names. A value such as ".." or
				// "a/b" is refused here, before any folder is created or file touched. Null or
				// empty values pass this check.
				if (!NomeArquivoSimples(dashboard) || !NomeArquivoSimples(componenteId)) {
					return null;
				}

				// The folder comes only from the dashboard name. If it does not exist yet it is
				// created before the ini and memo files are written into it.
				path = pathformat(dashboard);
				if (!(System.IO.Directory.Exists(path))) {
					CreateDirectory1(path);
				}

				// An empty or null componenteId passes validation and still gets the folder
				// created above. It then skips every write below, including the prompt file and
				// the memo.
				if (!string.IsNullOrEmpty(componenteId)) {
					path = path.Replace("/", "/");
					if (!string.IsNullOrEmpty(paginainicial)) {
						// Every wwrite call gets the ini file path, the section, the key, the
						// value and the folder. For example, dashboard "vendas" and component
						// "graf1" give the file graf1.ini inside the vendas folder and the section
						// vendas_graf1.
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "paginainicial", paginainicial, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "paginainicial", string.Empty, path);
					}
					// String settings follow one pattern. A non-empty value is written as is, and
					// null or empty is written as string.Empty, so the key is present after every
					// save.
					if (!string.IsNullOrEmpty(twidth)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "twidth", twidth, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "twidth", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(tcolor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tcolor", tcolor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tcolor", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(tcolorSelecionada)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tcolorSelecionada", tcolorSelecionada, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tcolorSelecionada", string.Empty, path);
					}

					// The title flags are written as explicit true or false. Later flags store
					// true or an empty string instead, so anything reading this ini meets both
					// forms for booleans.
					if (centralizarTituloComponente == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-center", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-center", false, path);
					}

					// Title bold, italic and underline, then colour, size and background, form the
					// base key set. The ENVIAR, LIMPAR, conteudo and titulo-tabela groups below
					// add suffixes to these same names.
					if (bold == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold", false, path);
					}
					if (italic == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic", false, path);
					}
					if (underline == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline", false, path);
					}
					// Colour, size and background are written as the posted text. This method does
					// not parse or validate them, so whatever format the client sends is what the
					// file holds.
					if (!string.IsNullOrEmpty(FontColor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color", FontColor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontSize)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size", FontSize, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontColorBackground)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background", FontColorBackground, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background", string.Empty, path);
					}

					//ENVIAR
					if (boldENVIAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-boldENVIAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-boldENVIAR", false, path);
					}
					if (italicENVIAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italicENVIAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italicENVIAR", false, path);
					}
					if (underlineENVIAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underlineENVIAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underlineENVIAR", false, path);
					}
					if (!string.IsNullOrEmpty(FontColorENVIAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-colorENVIAR", FontColorENVIAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-colorENVIAR", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontSizeENVIAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-sizeENVIAR", FontSizeENVIAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-sizeENVIAR", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontColorBackgroundENVIAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-backgroundENVIAR", FontColorBackgroundENVIAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-backgroundENVIAR", string.Empty, path);
					}

					//LIMPAR
					if (boldLIMPAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-boldLIMPAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-boldLIMPAR", false, path);
					}
					if (italicLIMPAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italicLIMPAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italicLIMPAR", false, path);
					}
					if (underlineLIMPAR == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underlineLIMPAR", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underlineLIMPAR", false, path);
					}
					if (!string.IsNullOrEmpty(FontColorLIMPAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-colorLIMPAR", FontColorLIMPAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-colorLIMPAR", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontSizeLIMPAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-sizeLIMPAR", FontSizeLIMPAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-sizeLIMPAR", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontColorBackgroundLIMPAR)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-backgroundLIMPAR", FontColorBackgroundLIMPAR, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-backgroundLIMPAR", string.Empty, path);
					}

					// The content keys keep the title-font- prefix even though they come from the
					// Conteudo fields. Only the -conteudo suffix tells them apart from the title
					// keys.
					if (boldConteudo == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-conteudo", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-conteudo", false, path);
					}
					if (italicConteudo == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-conteudo", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-conteudo", false, path);
					}
					if (underlineConteudo == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline-conteudo", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline-conteudo", false, path);
					}
					if (!string.IsNullOrEmpty(FontColorConteudo)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-conteudo", FontColorConteudo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-conteudo", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontSizeConteudo)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-conteudo", FontSizeConteudo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-conteudo", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontColorBackgroundConteudo)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-conteudo", FontColorBackgroundConteudo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-conteudo", string.Empty, path);
					}

					// The alignment is stored as the posted string. An empty or null value becomes
					// an empty key, not a default alignment.
					if (!string.IsNullOrEmpty(fontAlignConteudo)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-align-conteudo", fontAlignConteudo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-align-conteudo", string.Empty, path);
					}
					
					// The table-title keys follow the content pattern, with the -titulo-tabela
					// suffix on each name.
					if (boldTituloTabela == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-titulo-tabela", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-titulo-tabela", false, path);
					}
					if (italicTituloTabela == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-titulo-tabela", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-titulo-tabela", false, path);
					}
					if (underlineTituloTabela == true) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline-titulo-tabela", true, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-underline-titulo-tabela", false, path);
					}
					if (!string.IsNullOrEmpty(FontColorTituloTabela)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-titulo-tabela", FontColorTituloTabela, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-titulo-tabela", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontSizeTituloTabela)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-titulo-tabela", FontSizeTituloTabela, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-titulo-tabela", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(FontColorBackgroundTituloTabela)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-titulo-tabela", FontColorBackgroundTituloTabela, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-titulo-tabela", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(fontAlignTituloTabela)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-align-titulo-tabela", fontAlignTituloTabela, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-align-titulo-tabela", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(componenteColorIconTitle)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-icon-color", componenteColorIconTitle, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-icon-color", componenteColorIconTitle, path);
					}

					// Here and in the similar flags below, true writes the bool true and false
					// writes string.Empty rather than false. With aplicarFundoTransparente false,
					// for example, background-transparency is stored with an empty value.
					if (aplicarFundoTransparente) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "background-transparency", aplicarFundoTransparente, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "background-transparency", string.Empty, path);
					}

					// corescala and wescala are stored verbatim under their own names, with empty
					// as the cleared form.
					if (!string.IsNullOrEmpty(corescala)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "corescala", corescala, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "corescala", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(wescala)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "wescala", wescala, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "wescala", string.Empty, path);
					}

					// This flag, igualarmeta and the combobox bold and italic flags all use the
					// true-or-empty form.
					if (ocultarIndicadorSubValorGauge) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-indicador-subvalor-gauge", ocultarIndicadorSubValorGauge, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-indicador-subvalor-gauge", string.Empty, path);
					}

					if (igualarmeta) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "igualarmeta", igualarmeta, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "igualarmeta", string.Empty, path);
					}

					if (fontBoldComboboxList) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-combobox-list", fontBoldComboboxList, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-bold-combobox-list", string.Empty, path);
					}

					if (fontItalicComboboxList) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-combobox-list", fontItalicComboboxList, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-italic-combobox-list", string.Empty, path);
					}

					// The combobox colour, background and size are strings with the usual empty
					// fallback.
					if (!string.IsNullOrEmpty(fontColorComboboxList)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-combobox-list", fontColorComboboxList, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-combobox-list", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(fontColorBackgroundComboboxList)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-combobox-list", fontColorBackgroundComboboxList, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-color-background-combobox-list", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(fontSizeComboboxList)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-combobox-list", fontSizeComboboxList, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "title-font-size-combobox-list", string.Empty, path);
					}

					// The padding and height values use ?? instead of an if/else. Null becomes
					// string.Empty and an empty string passes through unchanged, so the stored
					// result matches the if/else keys.
					string valorpaddingtopconteudo = (dados.paddingTopConteudo ?? string.Empty);
					wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-top-conteudo", valorpaddingtopconteudo, path);

					string valorpaddingrightconteudo = (dados.paddingRightConteudo ?? string.Empty);
					wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-right-conteudo", valorpaddingrightconteudo, path);

					string valorpaddingbottomconteudo = (dados.paddingBottomConteudo ?? string.Empty);
					wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-bottom-conteudo", valorpaddingbottomconteudo, path);

					string valorpaddingleftconteudo = (dados.paddingLeftConteudo ?? string.Empty);
					wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-left-conteudo", valorpaddingleftconteudo, path);

					string valorheightconteudo = (dados.heightConteudo ?? string.Empty);
					wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "height-conteudo", valorheightconteudo, path);
					
					if (!string.IsNullOrEmpty(defaultBorderColorMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-border-color-mapa-calor", defaultBorderColorMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-border-color-mapa-calor", string.Empty, path);
					}

					// Margins are read straight from dados here, not from the locals block above,
					// and are stored as strings with an empty fallback.
					string margemtop = dados.margemtop;
					if (!string.IsNullOrEmpty(margemtop)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemtop", margemtop, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemtop", string.Empty, path);
					}

					// The prompt folder is built from mpathr() and the session values lempresa and
					// modulo, not from the dashboard folder. Directory.CreateDirectory also
					// creates any missing parent folders.
					string pastaprompts = mpathr() + "/" + Session("lempresa") + "/intranet/" + Session("modulo") + "/prompts"; 
					if (!System.IO.Directory.Exists(pastaprompts))
						System.IO.Directory.CreateDirectory(pastaprompts);
					// lógica para persistir os dados de prompt de informação do componente
					string prompts = dados.promptsia ?? string.Empty;
					// One prompt file holds the prompts of every component of this dashboard in
					// this module. Each line has the form "text|componenteId".
					string filePath = pastaprompts + "/prompts_" + Session("modulo") + "_" + dashboard + ".txt";
					List<string> outrosPrompts;
					// Lines belonging to other components are kept. A line with no '|' at all is
					// kept too, and a line is dropped only when its second '|'-separated field,
					// trimmed, equals componenteId. For example, "Total?|graf1" is dropped when
					// saving graf1, while "Total?|graf2" and "nota" stay.
					if (System.IO.File.Exists(filePath))
					{
						outrosPrompts = System.IO.File.ReadAllLines(filePath)
							.Where(linha => {
								var pq = linha.Split('|');
								return pq.Length < 2 || pq[1].Trim() != componenteId; // remove linhas do mesmo componenteId
							})
							.ToList();
					}
					else
					{
						outrosPrompts = new List<string>();
					}
					// Escreve o novo conteúdo com o componenteId
					var novasLinhas = prompts.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
						.Select(l => l.Trim() + "|" + componenteId);
					// This component's lines are appended after everyone else's, so they move to
					// the end of the file on each save. Example: the file "A|graf1", "B|graf2"
					// saved for graf1 with "C\nD" becomes "B|graf2", "C|graf1", "D|graf1". An
					// empty promptsia leaves only the other components' lines.
					outrosPrompts.AddRange(novasLinhas);
					// WriteAllLines replaces the whole file. If it throws, the catch logs the
					// error and every ini key written after this point is skipped.
					System.IO.File.WriteAllLines(filePath, outrosPrompts);

					// This and the following keys are written only if the prompt file handling
					// above completed without an exception.
					string lineheight = dados.lineheight;
					if (!string.IsNullOrEmpty(lineheight)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "lineheight", lineheight, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "lineheight", string.Empty, path);
					}

					string margembottom = dados.margembottom;
					if (!string.IsNullOrEmpty(margembottom)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margembottom", margembottom, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margembottom", string.Empty, path);
					}

					string margemleft = dados.margemleft;
					if (!string.IsNullOrEmpty(margemleft)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemleft", margemleft, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemleft", string.Empty, path);
					}

					string margemright = dados.margemright;
					if (!string.IsNullOrEmpty(margemright)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemright", margemright, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "margemright", string.Empty, path);
					}

					// Bar padding, group padding and the Y-axis start and end values are read as
					// strings and stored without numeric parsing.
					string valorpaddingbarrasChart = dados.valorPaddingBarrasChart;
					string valorpaddinggrupobarrasChart = dados.valorPaddingGrupoBarrasChart;
					string valorinicaleixoY = dados.valorInicialEixoYChart;
					string valorfinaleixoY = dados.valorFinalEixoYChart;

					if (!string.IsNullOrEmpty(valorpaddingbarrasChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-barras-chart", valorpaddingbarrasChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-barras-chart", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(valorinicaleixoY)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-inicial-eixo-y-chart", valorinicaleixoY, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-inicial-eixo-y-chart", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(valorfinaleixoY)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-final-eixo-y-chart", valorfinaleixoY, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-final-eixo-y-chart", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(valorpaddinggrupobarrasChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-grupo-barras-chart", valorpaddinggrupobarrasChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "padding-grupo-barras-chart", string.Empty, path);
					}

					// The heat-map legend, the textbox export and maximize buttons, the heat-map
					// fill colour and the title background options all use the true-or-empty form.
					if (removerLegendaMapaCalor) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-legenda-mapacalor", removerLegendaMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-legenda-mapacalor", string.Empty, path);
					}

					if (ocultarBotaoExportarTextbox) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-botao-exportar-textbox", ocultarBotaoExportarTextbox, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-botao-exportar-textbox", string.Empty, path);
					}

					if (ocultarBotaoMaximizarTextbox) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-botao-maximizar-textbox", ocultarBotaoMaximizarTextbox, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-botao-maximizar-textbox", string.Empty, path);
					}

					if (removerCorPreenchimentoMapaCalor) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-cor-preenchimento-mapacalor", removerCorPreenchimentoMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "ocultar-cor-preenchimento-mapacalor", string.Empty, path);
					}

					if (removerFundoTransparenteTitulo) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "remove-background-transparency-title", removerFundoTransparenteTitulo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "remove-background-transparency-title", string.Empty, path);
					}

					if (aplicarCorFundoTitulo) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "extend-background-color-to-title", aplicarCorFundoTitulo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "extend-background-color-to-title", string.Empty, path);
					}

					// The total options for stacked bar and general charts, and their suffix, are
					// stored as the posted strings, not as booleans.
					if (!string.IsNullOrEmpty(mostrarTotalStackedBarGrafico)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-grafico-stackedbar", mostrarTotalStackedBarGrafico, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-grafico-stackedbar", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(mostrarTotalGeralGrafico)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-grafico", mostrarTotalGeralGrafico, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-grafico", string.Empty, path);					
					}
					if (!string.IsNullOrEmpty(sufixoTotalGeralChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "sufixo-total-geral-grafico", sufixoTotalGeralChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "sufixo-total-geral-grafico", string.Empty, path);
					}
					// The label angle is stored as text, with an empty value when not sent. Any
					// numeric meaning is up to the reader of the file.
					if (!string.IsNullOrEmpty(angulolabel)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "angulolabel", angulolabel, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "angulolabel", string.Empty, path);
					}

					// The heat-map value format and decimal places are stored verbatim, with empty
					// as the cleared form.
					if (!string.IsNullOrEmpty(formatacaoValorHeatmap)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-formato-heat-map", formatacaoValorHeatmap, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "valor-formato-heat-map", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(casasDecimaisHeatMap)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "casas-decimais-formato-heat-map", casasDecimaisHeatMap, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "casas-decimais-formato-heat-map", string.Empty, path);
					}
					
					//--------tamanho da fonte do componente dependendo do tamanho do mobile		
					string tamanhomobile = dados.tamanhoMobile;
					// The mobile size value is read directly from dados and follows the same empty
					// fallback as the other strings.
					if (!string.IsNullOrEmpty(tamanhomobile)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tamanho-mobile", tamanhomobile, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tamanho-mobile", string.Empty, path);
					}
					string larguraimagemcard = dados.larguraImagemCard;

					// This is the only key with no else branch. When the posted card image width
					// is null or empty, nothing is passed to wwrite for it on this save.
					if (!string.IsNullOrEmpty(larguraimagemcard)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "componente-card-image-largura", larguraimagemcard, path);
					}

					// The pie chart total, legend, legend format and suffix keys are strings with
					// the usual empty fallback.
					if (!string.IsNullOrEmpty(mostrarTotalGeralPieChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-pie-chart", mostrarTotalGeralPieChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "total-geral-pie-chart", string.Empty, path);					
					}
					if (!string.IsNullOrEmpty(mostrarLegendaPieChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "legenda-pie-chart", mostrarLegendaPieChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "legenda-pie-chart", string.Empty, path);					
					}

					if (!string.IsNullOrEmpty(formatacaoLegendaPieChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "legenda-formato-pie-chart", formatacaoLegendaPieChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "legenda-formato-pie-chart", string.Empty, path);					
					}

					if (!string.IsNullOrEmpty(sufixoTotalGeralPieChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "sufixo-total-geral-pie-chart", sufixoTotalGeralPieChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "sufixo-total-geral-pie-chart", string.Empty, path);					
					}

					if (!string.IsNullOrEmpty(colorLegendaChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "cor-legenda-chart", colorLegendaChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "cor-legenda-chart", string.Empty, path);					
					}

					// The vertical alignment is read straight from dados rather than from a local,
					// with the same empty fallback.
					if (!string.IsNullOrEmpty(dados.alignVerticalPieChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "align-vertical-pie-chart", dados.alignVerticalPieChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "align-vertical-pie-chart", string.Empty, path);					
					}

					// Argument and value fonts: sizes and colours are strings, while bold and
					// italic store true or an empty string.
					if (!string.IsNullOrEmpty(FontSizeArgumento)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-size-argument", FontSizeArgumento, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-size-argument", string.Empty, path);
					}

					if (fontBoldArgumento) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-bold-argument", fontBoldArgumento, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-bold-argument", string.Empty, path);
					}

					if (fontItalicArgumento) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-italic-argument", fontItalicArgumento, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-italic-argument", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(FontColorArgumento)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-color-argument", FontColorArgumento, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-color-argument", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(FontSizeValor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-size-value", FontSizeValor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-size-value", string.Empty, path);
					}

					if (fontBoldValor) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-bold-value", fontBoldValor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-bold-value", string.Empty, path);
					}

					if (fontItalicValor) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-italic-value", fontItalicValor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-italic-value", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(FontColorValor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-color-value", FontColorValor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "font-color-value", string.Empty, path);
					}

					// Background, marker and chart frame colours are stored as the posted colour
					// text, with empty as the cleared form.
					if (!string.IsNullOrEmpty(colorBackground)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-background", colorBackground, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-background", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(colorBackgroundMarcador)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-marcador-background", colorBackgroundMarcador, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-marcador-background", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(colorBackgroundMolduraChart)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-moldura-chart", colorBackgroundMolduraChart, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-moldura-chart", string.Empty, path);
					}

					// The background image mode is a string. Applying the image to the title is a
					// true-or-empty flag.
					if (!string.IsNullOrEmpty(modoTamanhoImagemFundo)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "componente-modo-image-background", modoTamanhoImagemFundo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "componente-modo-image-background", string.Empty, path);
					}
					if (aplicarImagemTitulo) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "apply-background-image-title", aplicarImagemTitulo, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "apply-background-image-title", string.Empty, path);
					}

					// The grid rotation flag uses true or empty, and its scroll time is stored as
					// posted text.
					if (aplicarRodizioScrollGrid) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "rodizio-scroll-grid", aplicarRodizioScrollGrid, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "rodizio-scroll-grid", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(tempoRolagemScrollGrid)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tempo-rolagem-scroll-grid", tempoRolagemScrollGrid, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "tempo-rolagem-scroll-grid", string.Empty, path);
					}

					// The heat-map initial latitude, longitude and zoom are kept as strings. No
					// range or number check happens in this method.
					if (!string.IsNullOrEmpty(latitudePosicaoInicialMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "latitude-inicial-mapa-calor", latitudePosicaoInicialMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "latitude-inicial-mapa-calor", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(longitudePosicaoInicialMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "longitude-inicial-mapa-calor", longitudePosicaoInicialMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "longitude-inicial-mapa-calor", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(zoomPosicaoInicialMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "zoom-inicial-mapa-calor", zoomPosicaoInicialMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "zoom-inicial-mapa-calor", string.Empty, path);
					}

					// The pivot total text and the selected date-filter colour are stored
					// verbatim.
					if (!string.IsNullOrEmpty(pivotTextoTotalGeral)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "pivot-texto-total-geral", pivotTextoTotalGeral, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "pivot-texto-total-geral", string.Empty, path);
					}

					if (!string.IsNullOrEmpty(colorBackgroundDateFilterSelecionado)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-background-datefilter-selecionado", colorBackgroundDateFilterSelecionado, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "color-background-datefilter-selecionado", string.Empty, path);
					}

					// The heat-map default background and border colours use the empty fallback
					// when not sent.
					if (!string.IsNullOrEmpty(defaultBackgroundColorMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-background-color-mapa-calor", defaultBackgroundColorMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-background-color-mapa-calor", string.Empty, path);
					}
					if (!string.IsNullOrEmpty(defaultBorderColorMapaCalor)) {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-border-color-mapa-calor", defaultBorderColorMapaCalor, path);
					} else {
						wwrite((path + ("/" + (componenteId + ".ini"))), (dashboard + ("_" + componenteId)), "default-border-color-mapa-calor", string.Empty, path);
					}
					
					// The info text is kept outside the ini, in <componenteId>_info.memo next to
					// it, for example graf1_info.memo. It is written as UTF-8, and WriteLine adds
					// a trailing line break.
					if (!string.IsNullOrEmpty(textBotaoInformacaoComponente)) {	
						string newPath = path + "/" + componenteId + "_info.memo";
						// Both branches do the same thing: a StreamWriter with append set to false
						// creates the file if it is absent and truncates it if present. Either way
						// the file ends up holding only the new text.
						if (System.IO.File.Exists(newPath)) {									
							using (System.IO.StreamWriter sw = new System.IO.StreamWriter(newPath, false, System.Text.Encoding.UTF8))
							{					
								sw.WriteLine(textBotaoInformacaoComponente);
							}
						}else{							
							// When the memo file does not exist yet, it is created with the
							// text from this request.
							using (System.IO.StreamWriter sw = new System.IO.StreamWriter(newPath, false, System.Text.Encoding.UTF8))
							{					
								sw.WriteLine(textBotaoInformacaoComponente);
							}
						}											
					} else {	
						// With empty text, an existing memo is overwritten with just a line break,
						// preceded by the UTF-8 byte order mark that this StreamWriter encoding
						// emits. An absent memo is created as a zero-length file instead.
						string newPath = path + "/" + componenteId + "_info.memo";
						if (System.IO.File.Exists(newPath)) {	
							using (System.IO.StreamWriter sw = new System.IO.StreamWriter(newPath, false, System.Text.Encoding.UTF8))
							{					
								sw.WriteLine(String.Empty);
							}
						}else{							
							// File.Create returns an open FileStream. Dispose closes it at once so
							// the handle does not stay open on the new file.
							System.IO.File.Create(newPath).Dispose();
						}	
					}

				}
			}
			catch (Exception mes)
			{
				// Only the exception message is logged, not its stack trace. Execution then falls
				// through to the same null return as a successful save.
				grava_log("Erro ao salvar", mes.Message, "", 0);
			}
			// ASP.NET Core's default output formatters turn a null string result into an empty 204
			// response, on success and after a logged failure alike.
			return null;
		}

		/// <summary>
		/// Returns true when a name can be used as a single file or folder name component. Null and
		/// empty count as acceptable, so callers must handle those cases themselves: the component
		/// write block is skipped when the id is empty, while an empty dashboard still reaches
		/// pathformat.
		/// </summary>
		private static bool NomeArquivoSimples(string nome)
		{
			// An empty name is accepted here rather than rejected. Rejection is reserved for names
			// that could point outside the intended folder or are invalid as file names.
			if (string.IsNullOrEmpty(nome)) {
				return true;
			}
			// The names "." and ".." are refused outright. So are names with characters from
			// GetInvalidFileNameChars, and both slash kinds are checked explicitly because on
			// Linux that set holds only '\0' and '/'. Examples: "vendas" and "a..b" pass, while
			// "..", "a/b" and "a\b" fail.
			return nome != "." && nome != ".."
				&& nome.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0
				&& nome.IndexOfAny(new[] { '/', '\\' }) < 0;
		}
		
	}
}
