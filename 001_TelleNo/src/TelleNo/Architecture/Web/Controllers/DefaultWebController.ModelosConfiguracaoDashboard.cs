/*
 * Declares the data shapes used around dashboard configuration: plain classes with public get/set
 * properties and no behaviour, plus an empty part of the partial DefaultWebController that adds no
 * members. Configuracao is the largest and pulls in several of the other types through list and
 * single-object properties, such as ItemsDictionary, ConfiguracaoEnvioDashboard,
 * ConfiguracaoCamposPopup, ConfiguracaoCorEscalaGauge, ConfiguracaoMetaNotiticacao and
 * ConfiguracaoPaletaCores. Most values, including sizes, colors and on/off flags, are held as
 * strings, so any parsing or checking happens wherever they are read. Only NewDashIARequest and
 * ComponentePermitidoIA set initial values; elsewhere strings and lists start as null, numbers as
 * zero and bools as false.
 */
#region Imports

using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Hangfire;
using Hangfire.Storage;
using RestSharp;
using System.Net.Mail;
using System.Web;
using System.Dynamic;
using ExcelDataReader;
using DevExpress.DataAccess.Excel;
using DevExpress.Xpo;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Localization;
using System.DirectoryServices;
using Microsoft.Extensions.Localization;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using System.Data.SQLite;
using System.Text.Encodings.Web;

#endregion

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
    }

    /// <summary>
    /// Pairs a component's Tipo and Titulo with EstadoToken, a Json.NET JToken, which can hold any
    /// JSON value (object, array or scalar), so the shape of that state is not fixed by this class.
    /// </summary>
    public class ComponenteTipoTitulo
    {
        public string Tipo { get; set; }
        public string Titulo { get; set; }
        public JToken EstadoToken {get; set; }
    }

    #region Classes dos cálculos personalizados
    /// <summary>
    /// One value band: startValue and endValue are float, so bounds keep roughly seven significant
    /// digits; for example 12345678.9 is stored as 12345679. Nothing here enforces startValue &lt;=
    /// endValue or unique keys.
    /// </summary>
    public class CustomRange
    {
        public int key { get; set; }
        public string name { get; set; }
        public float startValue { get; set; }
        public float endValue { get; set; }
        public string color { get; set; }
        
    }


    #endregion
    #region Classes de conexăo

    /// <summary>
    /// Key/Value entry with an Ajuda text and an IsSelected flag that is false until set.
    /// </summary>
    public class ConnectionItemsDictionary
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Ajuda { get; set; }
        public bool IsSelected { get; set; }
    }

    public class Itemsparametros
    {
        public string nome {get; set;}
        public string conteudo {get; set;}
    }

    /// <summary>
    /// Lowercase key/value string pair; Configuracao.RowsPivot is a list of these.
    /// </summary>
    public class ItemsDictionary
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Settings for a dashboard and its components. Unset string properties stay null, so readers
    /// must tell null apart from an empty string; bool properties fall back to false and List
    /// properties to null, not to an empty list.
    /// </summary>
    public class Configuracao
    {
        /// <summary>
        /// List of FormatNumItem entries; null until assigned, so code adding to it must create the
        /// list first.
        /// </summary>
        public List<FormatNumItem> FormatNumItems { get; set; }
        public string distinctlinhas {get; set;}
        public string leftwidth { get; set; }
        public string IconeMenuSvg { get; set; }
        
        public string FormatacaoValorHeatMap { get; set; }
        public string CasasDecimaisHeatMap { get; set; }
        
        public string paletaoriginal { get; set; }
        public string corescala {get;set;}
        public string wescala  {get; set;}
        public string igualarmeta { get; set; }
        public string aplicarFundoTransparenteMenuDashboard {get; set;}
        
        public string TextBotaoInformacaoComponente  { get; set; }
        
        public string Altura { get; set; }
        public string CentralizarTituloComponente { get; set; }
        public string Dlimitegrade {get;set;}
        /// <summary>
        /// This unsuffixed font group has counterparts below with the suffixes ENVIAR, LIMPAR,
        /// Conteudo and TituloTabela; each group is a separate set of properties, so changing one
        /// leaves the others untouched.
        /// </summary>
        public string Bold {get; set;}
        public string Underline {get;set;}
        public string Italic {get; set;}
        public string FontColor {get;set;}
        public string FontColorBackground { get; set; } 
        public string FontSize {get;set;}
        
        /// <summary>
        /// Same font properties as above, held separately for the ENVIAR group;
        /// ColorBackgroundENVIAR takes the place of FontColorBackground.
        /// </summary>
        public string BoldENVIAR {get; set;}
        public string UnderlineENVIAR {get;set;}
        public string ItalicENVIAR {get; set;}
        public string FontColorENVIAR {get;set;}
        public string ColorBackgroundENVIAR {get;set;}
        public string FontSizeENVIAR {get;set;}
        
        public string BoldLIMPAR {get; set;}
        public string UnderlineLIMPAR {get;set;}
        public string ItalicLIMPAR {get; set;}
        public string FontColorLIMPAR {get;set;}
        public string ColorBackgroundLIMPAR {get;set;}
        public string FontSizeLIMPAR {get;set;}
        public string DashboardImageBackground{ get; set; }
        public string DashboardColorBackground { get; set; }
        public string DashboardColorIconTitle { get; set; }
        
        public string DashboardMenuLeftBackgroundTransparency { get; set; }
        public string ColorBackground {get;set;}
        
        public string BoldConteudo {get; set;}
        public string UnderlineConteudo {get;set;}
        public string ItalicConteudo {get; set;}
        public string FontColorConteudo {get;set;}
        public string FontSizeConteudo {get;set;}
        public string ColorBackgroundConteudo {get;set;}
        public string FontAlignConteudo { get; set; }
        
        public string BoldTituloTabela {get; set;}
        public string UnderlineTituloTabela {get;set;}
        public string ItalicTituloTabela {get; set;}
        public string FontColorTituloTabela {get;set;}
        public string FontSizeTituloTabela {get;set;}
        public string ColorBackgroundTituloTabela {get;set;}
        /// <summary>
        /// Unlike the string flags around them, these are real bools, so an absent value reads as
        /// false rather than null.
        /// </summary>
        public bool AtivarOrdenacao {get;set;}
        public bool MostrarTotalGeralGrafico {get; set;}
        public bool MostrarTotalStackedBarGrafico {get; set;}
        public bool AtivarOcultarModoCliente { get; set; }
        /// <summary>
        /// RowsPivot keeps ItemsDictionary pairs in list order; since it is a list and not a
        /// dictionary, the same key can appear more than once.
        /// </summary>
        public List<ItemsDictionary> RowsPivot {get; set;}
        /// <summary>
        /// One Configuracao can carry several ConfiguracaoEnvioDashboard entries;
        /// DadosEnvioEmailDash exposes the same element type through
        /// ConfiguracaoEnvioDashboardList.
        /// </summary>
        public List<ConfiguracaoEnvioDashboard> DadosEnvioEmailDashList { get; set; }
        public string ComponentesNaoOcultos { get; set; }
        
        public string FontAlignTituloTabela { get; set; }
        public string BackgroundTransparency { get; set; }
        public string OcultarIndicadorSubvalorGauge { get; set; }
        public string RemoverCorPreenchimentoMapaCalor { get; set; }
        public string RemoveBackgroundTransparencyFromTitle { get; set; }
        public string ExtendBackgroundColorToTitle { get; set; }
        /// <summary>
        /// RodizioScrollGrid is a bool while TempoRolagemScrollGrid is a string, so the timing
        /// value needs parsing by whoever reads it.
        /// </summary>
        public bool RodizioScrollGrid { get; set; }
        public string TempoRolagemScrollGrid { get; set; }
        public string ComponenteColorIconTitle { get; set; }
        public bool BackgroundTransparencyMenu { get; set; }
        public string TextBotaoInformacao { get; set; }
        public string ocultarsdados {get; set;}
        
         public string SufixoTotalGeralGrafico {get; set;}
         public string SufixoTotalGeralPieChart {get; set;}
         public string AlignVerticalPieChart {get; set;}
        public string ColorLegendaChart {get; set;}
        
        public bool MostrarTotalGeralPieChart {get; set;}
        
        public string ColorBackgroundComponente { get; set; }
        
        public string ComponenteImageBackground { get; set; }
        
        public string ComponenteCardImage { get; set; }
        public string ComponenteCardImageLargura { get; set; }
        public string ComponenteMapaGeojson { get; set; }
        public string ColorBackgroundMarcadorComponente { get; set; }
        public string ColorBackgroundMolduraChartComponente { get; set; }
        public bool MostrarLegendaPieChart {get; set;}
        public string FormatacaoLegendaPieChart {get; set;}
        public string HabilitarPopupComponente {get; set;}
        public string AplicarCorEscalaGaugeEm {get; set;}
        public string ModoTamanhoImagemFundo { get; set; }
        public string ApplyImageToTitle { get; set; }
        /// <summary>
        /// Each of these three lists is null until assigned, so code that appends to them must
        /// create the list first.
        /// </summary>
        public List<ConfiguracaoCamposPopup> DadosConfiguracaoCamposPopupList {get; set;}
        public List<ConfiguracaoCorEscalaGauge> ConfiguracaoCorEscalaGaugelist {get; set;}
        public List<ConfiguracaoMetaNotiticacao> ConfiguracaoMetaNotificacaolist {get; set;}
        
        public string AnaliseTendenciaPeriodo {get; set;}
        public string AnaliseTendenciaValor {get; set;}
        public string AnaliseTendenciaAnalise {get; set;}
        public string AnaliseTendenciaSegundoCampoValorCorrelacao {get; set;}

        /// <summary>
        /// Latitude, longitude and zoom are strings here; DadosMapaCalor carries the same three
        /// values as LatitudeCenter, LongitudeCenter and Zoom, so copying between the two pairs
        /// properties by meaning, not by name.
        /// </summary>
        public string LatitudePosicaoInicialMapaCalor {get;set;}
        public string LongitudePosicaoInicialMapaCalor {get;set;}
        public string ZoomPosicaoInicialMapaCalor {get;set;}

        public string PivotTextoTotalGeral { get; set; }

        public string MenuDashboardColor { get; set; }
        public string IconsMenuDashboardColor { get; set; }
        public string TextMenuDashColor { get; set; }
        public string TextMenuDashColorMobile { get; set; }
		public string TextMenuColor  { get; set; }
		
        public string TituloMenuDasboard { get; set; }
        public string SubtituloDashboard { get; set; }
        /// <summary>
        /// PaletaCor is a plain string, DadosPaletaCor holds one ConfiguracaoPaletaCores and
        /// DadosConfiguracaoPaletasCoresList holds many; the class does not link these three
        /// together.
        /// </summary>
        public string PaletaCor { get; set; }
        public ConfiguracaoPaletaCores DadosPaletaCor {get; set;}
        
        public List<ConfiguracaoPaletaCores> DadosConfiguracaoPaletasCoresList {get; set;}
        
        /// <summary>
        /// Zoom and the four margins are strings, so their units and numeric format are not fixed
        /// by the type.
        /// </summary>
        public string ZoomImpressaoDashboard {get; set;}
        public string MarginTopImpressaoDashboard {get; set;}
        public string MarginBottomImpressaoDashboard {get; set;}
        public string MarginRightImpressaoDashboard {get; set;}
        public string MarginLeftImpressaoDashboard {get; set;}
        
        public string FontSizeArgumento{get; set;}
        public string FontBoldArgumento{get; set;}
        public string FontItalicArgumento{get; set;}
        public string FontColorArgumento{get; set;}
        
        public string FontItalicValor{get; set;}
        public string FontColorValor{get; set;}
        public string FontSizeValor{get; set;}
        public string FontBoldValor{get; set;}
        
        public string ColorBackgroundDateFilterSelecionado{get; set;}
        public string AlignTextMenu{get; set;}
        
        public string OcultarBotaoExportarTextbox {get; set;}
        public string OcultarBotaoMaximizarTextbox {get; set;}
        
        public string FontBoldComboboxList{get; set;}
        public string FontItalicComboboxList{get; set;}
        public string FontColorComboboxList{get; set;}
        public string FontSizeComboboxList{get; set;}
        public string FontColorBackgroundComboboxList{get; set;}
        
        public string DefaultBackgroundColorMapaCalor{get; set;}
        public string DefaultBorderColorMapaCalor{get; set;}
        public string RemoverLegendaMapaCalor{get; set;}
        public string valorPaddingGrupoBarrasChart { get; set; }
        public string valorPaddingBarrasChart { get; set; }
        public string valorInicialEixoYChart { get; set; }
        public string valorFinalEixoYChart { get; set; }
        /// <summary>
        /// paginainicial, twidth and tcolor have the same names and types as in TabProp, so values
        /// can be copied one to one.
        /// </summary>
        public string paginainicial {get; set;}
        public string twidth {get; set;}
        public string tcolor {get; set;}
        public string tcolorSelecionada {get; set;}
        public string margemtop {get; set;}
        public string margembottom {get; set;}
        public string PaddingTopConteudo {get;set;}
        public string PaddingRightConteudo {get;set;}
        public string PaddingBottomConteudo {get;set;}
        public string PaddingLeftConteudo {get;set;}
        public string HeightConteudo {get;set;}
        public string margemleft {get; set;}
        public string margemright {get; set;}
        public string lineheight {get; set;}
        public string promptsia {get; set;}
        /// <summary>
        /// The ComponenteGeral group repeats component-level styling;
        /// AtivarConfiguracaoComponenteGeral is a string, not a bool, like most on/off values in
        /// this class.
        /// </summary>
        public string BoldComponenteGeral{get; set;}
        public string ItalicComponenteGeral{get; set;}
        public string UnderlineComponenteGeral{get; set;}
        public string FontColorComponenteGeral{get; set;}
        public string FontSizeComponenteGeral{get; set;}
        public string ComponenteColorIconTitleGeral{get; set;}
        public string ColorBackgroundComponenteGeral{get;set;}
        public string AplicarFundoTransparenteComponenteGeral{get;set;}
        public string FontColorBackgroundComponenteGeral { get; set; }
        public string RemoverFundoTransparenteTituloGeral{get;set;}
        public string CentralizarTituloComponenteGeral{get;set;}

        public string AtivarConfiguracaoComponenteGeral{get;set;}
        public string ModoTamanhoImagemFundoDashboard { get; set; }
        public string TamanhoMobile { get; set; }

    }

    /// <summary>
    /// Holds css and javascript text as two independent strings; the class itself neither combines
    /// nor checks them.
    /// </summary>
    public class CssJavascriptFormacatacaoDashboard
    {
        public string css { get; set; }
        public string javascript { get; set; }
    }

    /// <summary>
    /// Bundles center coordinates, zoom, a GeoJson string, default border and background colors and
    /// one ConfiguracaoPaletaCores, which stays null unless set.
    /// </summary>
    public class DadosMapaCalor
    {
        public string Zoom { get; set; }
        public string LatitudeCenter {get; set;}
        public string LongitudeCenter { get; set; }
        public string GeoJson { get; set; }
        public string RemoverFillColor { get; set; }
        public ConfiguracaoPaletaCores ConfiguracaoPaletaCores {get; set;}
        public string DefaultBackgroundColorMap {get; set;}
        public string DefaultBorderColorMap {get; set;}
    }

    /// <summary>
    /// Map center and zoom plus one string each for Bing, Google, GoogleMapId, StaticGoogle and
    /// Azure; any of them may be null, and the class does not require any one to be filled.
    /// </summary>
    public class DadosMapa
    {
        public string Zoom { get; set; }
        public string LatitudeCenter {get; set;}
        public string LongitudeCenter { get; set; }
        
        public string Bing { get; set; }
        public string Google { get; set; }
        public string GoogleMapId { get; set; }
        public string StaticGoogle { get; set; }
        public string Azure { get; set; }
    }

    public class Temstruser
    {
        public string extr {get; set;}
        public string ustring {get; set;}
    }
    
    
    /// <summary>
    /// Usuarios and Dashs are single strings, not lists, while schedule entries come as a
    /// List&lt;ConfiguracaoEnvioDashboard&gt;; MensagemRetorno and
    /// UsarModoClassicoLayoutPdfExportacao are strings as well.
    /// </summary>
    public class DadosEnvioEmailDash
    {
        public string Usuarios {get; set;}
        public string Dashs {get; set;}
        public string Body {get; set;}
        public string Subject {get; set;}
        public List<ConfiguracaoEnvioDashboard> ConfiguracaoEnvioDashboardList {get; set;}
        public string MensagemRetorno { get; set; }
        public string UsarModoClassicoLayoutPdfExportacao { get; set; }
    }
    
    /// <summary>
    /// diasSemana is one string here, whereas ConfiguracaoMetaNotiticacao and Emaildash use
    /// string[] under the same name, so values moved between them need a split or join.
    /// UsuariosPara, Dashboards and Componentes are single strings too.
    /// </summary>
    public class ConfiguracaoEnvioDashboard
    {
        public string diasSemana {get; set;}
        public string Descricao {get; set;}
        public string Time { get; set; }
        
        public string Tipo { get; set; }
        public string Assunto { get; set; }
        public string Corpo { get; set; }
        
        public string UsuariosPara {get; set;}
        public string Dashboards {get; set;}
        public string Componentes {get; set;}
    }
    
    /// <summary>
    /// All five fields, including visivel, ordem and decimais, are strings; a plain string
    /// comparison of ordem puts "10" before "9", so numeric order needs parsing first.
    /// </summary>
    public class ConfiguracaoCamposPopup
    {
        public string campo {get; set;}
        public string visivel {get;set;}
        public string ordem {get;set;}
        public string amigavel {get;set;}
        public string decimais {get;set;}
    }
    
    /// <summary>
    /// Named palette: NomePaleta and Paleta are both strings, so the palette's color format is not
    /// fixed by this class.
    /// </summary>
    public class ConfiguracaoPaletaCores
    {
        public string NomePaleta { get; set; }
        public string Paleta { get; set; }
    }
    
    /// <summary>
    /// id is a long and editIndex an int, both 0 by default, so 0 cannot be told apart from unset;
    /// every other field is a string or, for diasSemana, a string array.
    /// </summary>
    public class ConfiguracaoMetaNotiticacao
    {
        public long id { get; set; }
        public string metaemails {get; set;}
        public string metaopcoes {get; set;}
        public string path {get; set;}
        public string projeto { get; set; }
        public string dashboard {get; set;}
        public string componenteId {get; set;}
        public string[] diasSemana {get; set; }
        public string valorCampo1 {get; set;}
        public string valorCampoOperador {get; set;}
        public string valorCampo2 {get; set;}
        
        public string valorCampo2Manual { get; set; }
        public string ativo {get; set;}

        public string metaNotificacaoWhatsApp {get; set;}
        public string campowhats {get; set;}

        public string metaNotificacaoMensagem { get; set; }

        /// <summary>
        /// The minutes, hours and fixed check-interval values are separate strings; nothing here
        /// ensures that only one of them is set.
        /// </summary>
        public string metaIntervaloVerificacaoMinutos {get; set;}
        public string metaIntervaloVerificacaoHoras {get; set;}
        public string metaIntervaloVerificacaoFixo {get; set;}
        
        public string usuariosPara {get; set;}
        public string perfisPara {get;set;}
        public int editIndex { get; set; }
        public string metaOld {get; set;}
    }
    
    /// <summary>
    /// Start value, end value and color for one gauge band, all as strings; CustomRange uses float
    /// bounds instead.
    /// </summary>
    public class ConfiguracaoCorEscalaGauge
    {
        public string ValorInicialGauge {get; set;}
        public string ValorFinalGauge { get; set; }
        public string CorEscalaGauge { get; set; }
    }

    /// <summary>
    /// Name with a Selecionado flag that is false until set.
    /// </summary>
    public class PainelDashboard
    {
        public string Nome { get; set; }
        public bool Selecionado { get; set; }

    }
    
    /// <summary>
    /// Carries Name, Id and IconeSvg as strings; no position field is stored in the item, so any
    /// order comes from where it sits in the holding collection.
    /// </summary>
    public class DashboardsOrder
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string IconeSvg { get; set; }
    }

    public class DashClass
    {
        public string Id { get; set; }
         
    }

    public class Ivalida
    {
        public string usernamevalida { get; set; }
        public string passwordvalida { get; set; }
    }

    /// <summary>
    /// dashboard, state and path as strings; state is plain text here, whereas ComponenteTipoTitulo
    /// keeps its state as a JToken.
    /// </summary>
    public class Iestado
    {
        public string dashboard { get; set; }
        public string state { get; set; }
        public string path { get; set; }
    }

    /// <summary>
    /// bold, italic and underline are bools here but strings in Configuracao's Bold, Italic and
    /// Underline, so moving values between the two types needs a conversion; for example
    /// true.ToString() gives "True", and bool.Parse reads it back.
    /// </summary>
    public class FormatacaoAparenciaDto
    {
        public string path { get; set; }
        public string leftwidth { get; set; }
        public string dashboard { get; set; }
        public string alturaDashboard { get; set; }
        public string dashboardColorBackground { get; set; }
        public bool bold { get; set; }
        public bool italic { get; set; }
        public bool underline { get; set; }
        public string fontColor { get; set; }
        public string fontColorBackground { get; set; }
        public string fontSize { get; set; }
        public string dashboardColorIconTitle { get; set; }
        public string imagemFundo { get; set; }
        public string modoTamanhoImagemFundo { get; set; }
        public bool aplicarFundoTransparenteMenu { get; set; }
        public string menuColor  { get; set; }
        public string iconsMenuColor  { get; set; }
        public string textMenuColor{ get; set; }
        public string textMenuDashColor { get; set; }
        public string textMenuDashColorMobile { get; set; }
        public string iconeMenuSvg  { get; set; }
    }

 /// <summary>
 /// arrPivotRows and arrFields are string arrays that stay null, not empty, when no value is given;
 /// modal is a string.
 /// </summary>
 public class Pdados
    {
        public string path { get; set; }
        public string dashboard { get; set; }
        public string componenteId { get; set; }
        public string[] arrPivotRows { get; set; }
        public string[] arrFields { get; set; }
        public string modal { get; set; }
    }
    
    /// <summary>
    /// Same diasSemana string[] shape as ConfiguracaoMetaNotiticacao; user and dashboard choices,
    /// body, subject and the PDF layout option are single strings.
    /// </summary>
    public class Emaildash
    {
        public string[] diasSemana {get; set; }
        public string path { get; set; }
        public string projeto { get; set; }
        public string usuariosEnvioEmailDash { get; set; }
        public string dashsEnvioEmailDash { get; set; }
        public string enviarDashboardEmailUsuarioBody {get; set; }
        public string enviarDashboardEmailUsuarioSubject {get; set; }
        public string usarModoClassicoLayoutPdfExportacao { get; set; }
    }

    /// <summary>
    /// Subset of Configuracao's tab values with matching names and string types.
    /// </summary>
    public class TabProp
    {
        public string paginainicial {get; set;}
        public string twidth {get; set;}
        public string tcolor {get; set;}
    }

    /// <summary>
    /// icones is a Dictionary&lt;string,string&gt;, so each key maps to one value; Add with an
    /// existing key throws ArgumentException while the indexer overwrites it. The dictionary is
    /// null until assigned.
    /// </summary>
    public class IconesCustomInput
    {
        public string path { get; set; }
        public string dashboard {get; set;}
        public Dictionary<string,string> icones {get; set;}
    }

/// <summary>
/// Unlike the classes above, every string here starts as "" and every list as an empty List, so
/// reading them right after construction never yields null; the bools start false. A caller can
/// still assign null explicitly.
/// </summary>
public class NewDashIARequest
{

    public string referenciasId { get; set; } = "";

    public bool dashboardAutomatico { get; set; }

    public string modeloIA { get; set; } = "";

    public string esforcoIA { get; set; } = "";

    public string modelo { get; set; } = "";

    public string path { get; set; } = "";

    public string dataSourceIdSelected { get; set; } = "";

    public string dashboardIdSelected { get; set; } = "";

    public string componenteId { get; set; } = "";

    public string tipo { get; set; } = "";

    public string query { get; set; } = "";

    public string segmento { get; set; } = "";

    /// <summary>
    /// qtd is 4 when nothing else is assigned.
    /// </summary>
    public int qtd { get; set; } = 4;

    public List<DashboardPlanItem> indicadores { get; set; } = new List<DashboardPlanItem>();

    /// <summary>
    /// Each entry is a Dictionary&lt;string, object&gt;, so values can be of any type and need
    /// casts or type checks when read.
    /// </summary>
    public List<Dictionary<string, object>> camposDetectados { get; set; } = new List<Dictionary<string, object>>();

    public List<ComponentePermitidoIA> componentesPermitidos { get; set; } = new List<ComponentePermitidoIA>();

    public bool apenasPlano { get; set; }

}

/// <summary>
/// id, label and tipo all start as "", so none is null after construction.
/// </summary>
public class ComponentePermitidoIA
{

    public string id { get; set; } = "";

    public string label { get; set; } = "";

    public string tipo { get; set; } = "";

}
    #endregion
}
