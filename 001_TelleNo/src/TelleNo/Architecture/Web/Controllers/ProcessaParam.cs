/*
 * Defines the data shapes that controllers in this namespace exchange with callers and with an
 * assistant-style message service. The shapes are: one wide bag of optional dashboard and
 * component settings (Prop), plain result envelopes, a nested message-list model, dashboard plans
 * produced by the AI, and records for uploaded PDF documents with their analyses, notes and
 * per-login access. Almost every member is an auto-property with no validation. The only logic is
 * DashboardPlan.Itens, which picks between two lists. Defaults come from initializers, so a member
 * without one starts as null, false or zero.
 */
using System;
using System.Collections.Generic;


namespace TelleNo.Architecture.Web.Controllers
{
/// <summary>
/// Flat request model for dashboard, component, menu, alert and print settings. Many
/// numeric-looking values (widths, margins, zoom, lat/lng, times, gauge scales) are typed string,
/// so any parsing, and any failure on malformed text, is left to whoever reads them. The bool
/// members default to false, so an unsent flag and an explicit false look the same.
/// </summary>
public class Prop
{
    public long id { get; set; } // usado IA
    public string leftwidth { get; set; }
    public string segmento { get; set; }
    /// <summary>
    /// Plain int with no initializer, so an absent value reads as 0, the same as an explicit 0.
    /// </summary>
    public int qtd { get; set; }
    /// <summary>
    /// Nullable so that null (not supplied) can be told apart from an explicit false, unlike the
    /// plain bool flags below.
    /// </summary>
    public bool? isMobile { get; set; }
    public bool demoBeltaro { get; set; } // usado IA 
    public string dsl { get; set; }
    public string descritivo { get; set; }
    public string alignVerticalPieChart { get; set; } // usado IA
    public string itemname  { get; set; } // usado IA
    public string prompts  { get; set; }
    public string aplicarCorEscalaGaugeEm { get; set; } // usado IA
    public string path { get; set; } // usado IA

    public string componenteId  { get; set; } // usado IA

    public string copiarcomponenteId  { get; set; } // usado IA

    public string dataSourceIdSelected { get; set; } // usado IA
    public string dashboard { get; set; } // usado IA

    // ---------- Propriedades antigas (seguem suportadas) ----------
    public bool bold { get; set; } // usado IA
    public bool italic { get; set; } // usado IA
    public bool underline { get; set; } // usado IA
    public string FontColor { get; set; } // usado IA
    public string FontSize { get; set; } // usado IA
    public string FontColorBackground { get; set; } // usado IA

    /// <summary>
    /// The same six members (bold, italic, underline, font color, font size, background color)
    /// repeat for each target suffix: ENVIAR here, then LIMPAR, Conteudo and TituloTabela. A new
    /// target needs the whole set again. The suffixed members are independent of the unsuffixed
    /// ones above, so setting one group never changes another.
    /// </summary>
    public bool boldENVIAR { get; set; } // usado IA
    public bool italicENVIAR { get; set; } // usado IA
    public bool underlineENVIAR { get; set; } // usado IA
    public string FontColorENVIAR { get; set; } // usado IA
    public string FontSizeENVIAR { get; set; } // usado IA
    public string FontColorBackgroundENVIAR { get; set; } // usado IA

    /// <summary>
    /// Style group for the LIMPAR target, shaped exactly like the ENVIAR group.
    /// </summary>
    public bool boldLIMPAR { get; set; } // usado IA
    public bool italicLIMPAR { get; set; } // usado IA
    public bool underlineLIMPAR { get; set; } // usado IA
    public string FontColorLIMPAR { get; set; } // usado IA
    public string FontSizeLIMPAR { get; set; } // usado IA
    public string FontColorBackgroundLIMPAR { get; set; } // usado IA

    /// <summary>
    /// Style group for Conteudo, which also has its own alignment and padding members further down.
    /// </summary>
    public bool boldConteudo { get; set; } // usado IA
    public bool italicConteudo { get; set; } // usado IA
    public bool underlineConteudo { get; set; } // usado IA
    public string FontColorConteudo { get; set; } // usado IA
    public string FontSizeConteudo { get; set; } // usado IA
    public string FontColorBackgroundConteudo { get; set; } // usado IA

    /// <summary>
    /// Style group for TituloTabela, with its alignment in fontAlignTituloTabela.
    /// </summary>
    public bool boldTituloTabela { get; set; } // usado IA
    public bool italicTituloTabela { get; set; } // usado IA
    public bool underlineTituloTabela { get; set; } // usado IA
    public string FontColorTituloTabela { get; set; } // usado IA
    public string FontSizeTituloTabela { get; set; } // usado IA
    public string FontColorBackgroundTituloTabela { get; set; } // usado IA

    public string fontAlignConteudo { get; set; } // usado IA
    public string fontAlignTituloTabela { get; set; } // usado IA

    public bool aplicarFundoTransparente { get; set; } // usado IA

    // ---------------- FUNCIONALIDADES NOVAS ----------------
    public string mostrarTotalStackedBarGrafico { get; set; } // usado IA
    public string mostrarTotalGeralGrafico { get; set; } // usado IA
    public string sufixoTotalGeralChart { get; set; } // usado IA
    public string angulolabel { get; set; } // usado IA
    public string mostrarTotalGeralPieChart { get; set; } // usado IA
    public string sufixoTotalGeralPieChart { get; set; } // usado IA
    public string colorBackground { get; set; } // usado IA
    public string colorBackgroundMarcador { get; set; } // usado IA
 

    public string mostrarLegendaPieChart { get; set; } // usado IA
    public string formatacaoLegendaPieChart { get; set; } // usado IA

    public string componenteColorIconTitle   { get; set; } // usado IA

    public string modoTamanhoImagemFundo  { get; set; }

    public bool aplicarImagemTitulo { get; set; } // usado IA

    public string colorBackgroundMolduraChart { get; set; } // usado IA

    public bool centralizarTituloComponente { get; set; } // usado IA

    public string  tempoRolagemScrollGrid { get; set; } // usado IA

    public bool aplicarRodizioScrollGrid { get; set; } // usado IA
    public bool aplicarCorFundoTitulo { get; set; } // usado IA
    public string colorLegendaChart { get; set; } // usado IA

    // Mapa de calor
    public string latitudePosicaoInicialMapaCalor { get; set; } // usado IA
    public string longitudePosicaoInicialMapaCalor { get; set; } // usado IA
    public string zoomPosicaoInicialMapaCalor { get; set; } // usado IA
    public bool removerFundoTransparenteTitulo { get; set; } // usado IA

    public string pivotTextoTotalGeral  { get; set; } // usado IA

    public bool igualarmeta  { get; set; } // usado IA
    public bool ocultarIndicadorSubValorGauge { get; set; } // usado IA
    public bool removerCorPreenchimentoMapaCalor { get; set; } // usado IA
    

    public string FontSizeValor { get; set; } // usado IA
    public string FontSizeArgumento { get; set; }

    public string FontColorArgumento { get; set; } // usado IA
    public string FontColorValor { get; set; } // usado IA

    public bool fontBoldArgumento  { get; set; } // usado IA
    public bool fontItalicArgumento { get; set; } // usado IA

    public bool fontBoldValor        { get; set; } // usado IA
    public bool fontItalicValor       { get; set; } // usado IA

    public string colorBackgroundDateFilterSelecionado       { get; set; } // usado IA

    public string textBotaoInformacao        { get; set; } // usado IA

    // Grid
    public string formatacaoValorHeatmap        { get; set; } // usado IA
    public string casasDecimaisHeatMap        { get; set; } // usado IA

    public bool ocultarBotaoMaximizarTextbox        { get; set; } // usado IA
    public bool ocultarBotaoExportarTextbox        { get; set; } // usado IA


    public string dashboardIdSelected        { get; set; } // usado IA
    public string query           { get; set; } // usado IA

    /// <summary>
    /// Pairs with RenameDataSourceNewName further down. Each is a separate string, and nothing here
    /// requires both to be set.
    /// </summary>
    public string RenameDataSourceCurrentName         { get; set; } // usado IA

    public bool ativarOrdenacaoDash         { get; set; } // usado IA
    public bool ativarModoProducao       { get; set; } // usado IA

    public string DashboardColorBackground        { get; set; } // usado IA


    public string projeto       { get; set; } // usado IA
    public string usuario       { get; set; } // usado IA
    public string empresa       { get; set; } // usado IA
    /// <summary>
    /// dataSources_ (a single string) and dataSources (an array) are separate properties. Assigning
    /// one leaves the other untouched.
    /// </summary>
    public string dataSources_       { get; set; } // usado IA
    public string[] dataSources       { get; set; } // usado IA
    public string dataSourceName       { get; set; } // usado IA
    public string possuiPermissao       { get; set; } // usado IA
    public string pathd       { get; set; } // usado IA
    public string login       { get; set; } // usado IA
    public string modulo       { get; set; } // usado IA
    public string pathv       { get; set; } // usado IA
    public string dashboardcurrentid       { get; set; } // usado IA
    public string dashs       { get; set; } // usado IA
    public string usuariosPara       { get; set; } // usado IA
    public string descricao       { get; set; } // usado IA
    public string time       { get; set; } // usado IA
    public string subject       { get; set; } // usado IA
    public string body       { get; set; } // usado IA
    public string tipoExp       { get; set; } // usado IA
    public string tempoAtualizacao       { get; set; } // usado IA
    public string tempoRodizio { get; set; } // usado IA
    public string painel       { get; set; } // usado IA
    public string nomePaleta       { get; set; } // usado IA
    /// <summary>
    /// The array properties have no initializer, so they stay null unless assigned. Code that reads
    /// them must handle null as well as an empty array.
    /// </summary>
    public string[] componenteIds      { get; set; } // usado IA
    public string[] cores      { get; set; } // usado IA
    public string[] listadashboards      { get; set; } // usado IA
    public string dashboardId       { get; set; } // usado IA
    public string abas       { get; set; } // usado IA
    public string valorEscalaFinalGauge       { get; set; } // usado IA
    public string corEscalaGauge       { get; set; } // usado IA
    public string valorEscalaInicialGauge       { get; set; } // usado IA
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    public List<DashboardsOrder> dashboards       { get; set; } // usado IA
    public string nomeParametro       { get; set; } // usado IA

    public string parametrosMenosXDias       { get; set; } // usado IA
    public string parametrosMenosXMeses       { get; set; } // usado IA
    public string parametrosProximosNDias { get; set; } // usado IA
    public string parametrosProximosNMeses       { get; set; } // usado IA
    public string parametrosProximosNAnos       { get; set; } // usado IA
    public string tipoParametroPadrao       { get; set; } // usado IA

    public string zoom       { get; set; } // usado IA
    public string lat       { get; set; } // usado IA
    public string lng       { get; set; } // usado IA
    public string valorCampo1       { get; set; } // usado IA
    public string ativo       { get; set; } // usado IA

    public string metaNotificacaoMensagem       { get; set; } // usado IA
    public string metaNotificacaoWhatsApp       { get; set; } // usado IA

    public string triggerTimeInHours       { get; set; } // usado IA
    public string triggerTimeInMinutes       { get; set; } // usado IA

    public string[] diasSemana       { get; set; } // usado IA
    public string valorOperador       { get; set; } // usado IA
    public string valorCampo2       { get; set; } // usado IA
    public string valorCampo2Manual       { get; set; } // usado IA

    

    public string aplicarFundoTransparenteMenuDashboard       { get; set; } // usado IA
    public bool vdlimite       { get; set; } // usado IA

    public string dashboardColorIconTitle       { get; set; } // usado IA

    public string menuColor       { get; set; }
    public string iconsMenuColor       { get; set; } // usado IA
    public string TextMenuColor       { get; set; } // usado IA
    public string TituloMenuDashboards       { get; set; } // usado IA
    public string SubtituloDashboard       { get; set; } // usado IA

    public string zoomImpressaoDashboard       { get; set; } // usado IA
    public string marginTopImpressaoDashboard       { get; set; } // usado IA
    public string marginBottomImpressaoDashboard       { get; set; } // usado IA
    public string marginRightImpressaoDashboard       { get; set; } // usado IA 
    public string marginLeftImpressaoDashboard       { get; set; } // usado IA 

    public string TextMenuDashColor       { get; set; } // usado IA
    public string alignTextMenu       { get; set; } // usado IA
    public string valor       { get; set; } // usado IA
    public string tipo       { get; set; } // usado IA
    public string fileBase64       { get; set; } // usado IA
    /// <summary>
    /// Nullable flag: null means not supplied, distinct from false.
    /// </summary>
    public bool? isActive       { get; set; } // usado IA


    public string[] arrFields       { get; set; } // usado IA
    public string[] arrPivotRows       { get; set; } // usado IA
    /// <summary>
    /// Nullable flag, like isActive.
    /// </summary>
    public bool? modal       { get; set; } // usado IA

    public string nomeCampo       { get; set; } // usado IA
    /// <summary>
    /// An array, while nomeLinha1 below is a single string with a similar name. The two are
    /// unrelated storage.
    /// </summary>
    public string[] nomeLinha       { get; set; } // usado IA
    public string tamanhoLinha    { get; set; }  // usado IA
    public string Componentes {
   get; set; }  // usado IA    
    public string nomePainel {
   get; set; }  // usado IA    
    public string paletaCor {
   get; set; }  // usado IA    
    public string nome {
   get; set; }  // usado IA    
    public string valorInicial {
   get; set; }  // usado IA    
    public string valorFinal {
   get; set; }  // usado IA    
    public string cor {
   get; set; }  // usado IA    
    public string nomeLinha1 {
   get; set; }  // usado IA    
    public string conexao {
   get; set; }  // usado IA    
    /// <summary>
    /// Nullable int, so a missing order (null) is distinct from order 0.
    /// </summary>
    public int?  ordem {
   get; set; }  // usado IA    

    public string RenameDataSourceNewName {
   get; set; }  // usado IA    

    public string textBotaoInformacaoComponente {
   get; set; }  // usado IA    

    public string modoclassico {
   get; set; }  // usado IA    

    public bool fontBoldComboboxList  { get; set; } // usado IA
    public bool fontItalicComboboxList  { get; set; } // usado IA  
    public string fontColorComboboxList { get; set; } // usado IA
    public string fontSizeComboboxList { get; set; } // usado IA
    public string fontColorBackgroundComboboxList { get; set; } // usado IA
    public string defaultBackgroundColorMapaCalor { get; set; } // usado IA
    public string defaultBorderColorMapaCalor { get; set; } // usado IA
    public bool removerLegendaMapaCalor { get; set; } // usado IA
    public string valorPaddingGrupoBarrasChart { get; set; } // usado IA
    public string valorPaddingBarrasChart { get; set; } // usado IA
    public string valorInicialEixoYChart { get; set; } // usado IA
    public string valorFinalEixoYChart { get; set; } // usado IA

    public string paginainicial { get; set; } 
    public string twidth { get; set; } 
    public string tcolor { get; set; } 
    public string tcolorSelecionada { get; set; } 
    public string margemtop { get; set; } 
    public string margembottom { get; set; } 

public string margemleft { get; set; } 
public string margemright { get; set; } 



    public string lineheight { get; set; }

    public string promptsia { get; set; }

    public string corescala { get; set; }
    
    public string wescala { get; set; }

    public string tamanhoMobile { get; set; }


    public string larguraImagemCard { get; set; }

    public string paddingTopConteudo { get; set; }
    public string paddingRightConteudo { get; set; }
    public string paddingBottomConteudo { get; set; }
    public string paddingLeftConteudo { get; set; }
    public string heightConteudo { get; set; }






}

/// <summary>
/// Holds three independent strings. The explicit backing fields behave like auto-properties, and
/// all three start as null.
/// </summary>
public class KeyAndValue
{

    /// <summary>
    /// Backing fields for the three properties below. No property adds any check or transformation.
    /// </summary>
    private string _key2, _key, _value;
    public string Key2
    {
        get { return _key2; }
        set { _key2 = value; }
    }

    public string Key
    {
        get { return _key; }
        set { _key = value; }
    }

    public string Value
    {
        get { return _value; }
        set { _value = value; }
    }
}

/// <summary>
/// General result envelope. Text results come in three variants (result, resultpuro,
/// resultpuroimg), beside file-name fields and prompt echoes.
/// </summary>
public class Retornor
{

    public string arquivopdf { get; set; }

    public string ocultarlivre { get; set; }

    public string prompts { get; set; }
    public string wprompts { get; set; }

    public string message { get; set; }

    /// <summary>
    /// Starts false and stays false unless the producer sets it.
    /// </summary>
    public bool status { get; set; }

    public string result { get; set; }
    public string resultpuroimg { get; set; }
    public string resultpuro { get; set; }
    
    public string arquivo { get; set; }

}
/// <summary>
/// Result envelope for AI calls. It carries credentials-style fields (senha, token, username) next
/// to the outcome fields.
/// </summary>
public class respIA
{


    public string arquivo { get; set; } // usado IA
    public string senha { get; set; } // usado IA
    public string modo { get; set; }
    public string fontedados { get; set; }

    /// <summary>
    /// erro and status are separate flags, both false by default. Nothing ties them together, so a
    /// consumer cannot infer one from the other.
    /// </summary>
    public bool erro { get; set; } // usado IA
    public bool status { get; set; } // usado IA
    public string token { get; set; } // usado IA
    public string oper { get; set; } // usado IA
    public string username { get; set; } // usado IA

    public string perg { get; set; } // usado IA

    public string result { get; set; } // usado IA

    public string resultpuro { get; set; } // usado IA

    public string resultpuroimg { get; set; } // usado IA


}

/// <summary>
/// Same shape as Text below. They are distinct types, so one cannot stand in for the other without
/// mapping.
/// </summary>
public class Value
{
    public string value { get; set; }
    /// <summary>
    /// Untyped list, so any annotation shape is kept as object and must be inspected at runtime.
    /// </summary>
    public List<object> annotations { get; set; }
}
public class Text
{
    public string value { get; set; }
    public List<object> annotations { get; set; }
}

public class ImageFile
{
    public string file_id { get; set; }
}
/// <summary>
/// A single content part of a message. Nothing here links the type string to which of image_file or
/// text is filled, so either reference may be null.
/// </summary>
public class Content
{
    /// <summary>
    /// Compare against this string before reading image_file or text.
    /// </summary>
    public string type { get; set; }
    public ImageFile image_file { get; set; }

    public Text text { get; set; }
}
/// <summary>
/// One message entry in the list that MyBIgpt carries.
/// </summary>
public class Datum
{
    public string id { get; set; }
    /// <summary>
    /// The @ prefix escapes the C# keyword, so the property is named object.
    /// </summary>
    public string @object { get; set; }
    /// <summary>
    /// Stored as int. A value outside the Int32 range cannot be held here.
    /// </summary>
    public int created_at { get; set; }
    public string assistant_id { get; set; }
    public string thread_id { get; set; }
    public string run_id { get; set; }
    public string role { get; set; }
    public string filename { get; set; }
    public List<Content> content { get; set; }
    public List<string> file_ids { get; set; }
    public object metadata { get; set; }
}

/// <summary>
/// Root of a listed page of messages. data holds the Datum entries.
/// </summary>
public class MyBIgpt
{
    public string @object { get; set; }
    public List<Datum> data { get; set; }
    public string first_id { get; set; }
    public string last_id { get; set; }
    /// <summary>
    /// first_id, last_id and has_more are kept as plain values. No paging is done here.
    /// </summary>
    public bool has_more { get; set; }
}


public class ItemCus
{
    public string Name { get; set; }
    public string Condition { get; set; }
    public  string funcao { get; set; }
}

/// <summary>
/// Request body with a model, instructions, an untyped tools value and nested tool resources.
/// </summary>
public class RequestData
{
    public string model { get; set; }
    public string instructions { get; set; }
    /// <summary>
    /// Typed object, so any tools shape (list, array, anonymous object) can be assigned and
    /// serialized as it is.
    /// </summary>
    public object tools { get; set; }
    public ToolResources tool_resources { get; set; }
}
public class ToolResources
{
    /// <summary>
    /// The nested type shares its lowercase name with this property, which C# allows. The property
    /// holds the list of file ids to attach.
    /// </summary>
    public code_interpreter code_interpreter { get; set; }
}
public class code_interpreter
{
    public List<string> file_ids { get; set; }
}


public class Globals
{// tables cache
    /// <summary>
    /// Public field rather than a property, with no initializer. It is null until assigned. Its
    /// string keys use the default Dictionary comparer, which is ordinal and case-sensitive.
    /// </summary>
    public Dictionary<string, System.Data.DataTable> _tables;
}


/// <summary>
/// One column/value filter attached to a QueryInstruction.
/// </summary>
public class FilterCondition
{
    public string Column { get; set; }  // coluna a filtrar
    public string Equals { get; set; }  // valor que deve conter (string-based)
}

public class QueryInstruction
{
    public string Action { get; set; }
    public string Table { get; set; }
    public string Column { get; set; }
    public string Metric { get; set; }
    /// <summary>
    /// Nullable, so no limit (null) is distinct from a limit of 0.
    /// </summary>
    public int? Limit { get; set; }
    /// <summary>
    /// Null when no filter is given.
    /// </summary>
    public FilterCondition Filter { get; set; } // NOVO
}

public class Itemdepara
    {
        public string campo { get; set; }
        public string caption { get; set; }
    }


/// <summary>
/// Flags for which component kinds to create, plus the axis field and value fields.
/// </summary>
public class DashboardIAIntent
{
    public bool CriarGrid { get; set; }
    public bool CriarChart { get; set; }
    public bool CriarCards { get; set; }
    public bool CriarPivot { get; set; }
    public bool CriarFunnel { get; set; }
    public string CampoEixo { get; set; }
    /// <summary>
    /// Initialized to an empty list, so it is never null unless null is assigned explicitly.
    /// </summary>
    public List<string> CamposValores { get; set; } = new List<string>();
}

/// <summary>
/// Plan returned by the AI. It accepts the list under either items or indicadores, each mapped by a
/// Newtonsoft JsonProperty attribute, and both start as empty lists.
/// </summary>
public class DashboardPlan
{
    // Formato atual aceito pelo contrato da IA
    [Newtonsoft.Json.JsonProperty("items")]
    public List<DashboardPlanItem> items { get; set; } = new List<DashboardPlanItem>();

    // Compatibilidade com retornos antigos "indicadores"
    [Newtonsoft.Json.JsonProperty("indicadores")]
    public List<DashboardPlanItem> indicadores { get; set; } = new List<DashboardPlanItem>();

    // Máquina: prioriza items; cai para indicadores se vier o formato antigo
    [System.Text.Json.Serialization.JsonIgnore]
    public List<DashboardPlanItem> Itens
    {
        // The JsonIgnore above is the System.Text.Json attribute, while the two list names use
        // Newtonsoft attributes.
        get
        {
            // items wins whenever it has entries. Example: with 2 items and 5 indicadores, Itens
            // returns the 2 items. The returned list is the same instance, so adding to it changes
            // items.
            if (items != null && items.Count > 0) return items;
            // Reached only when items is null or empty. Example: items empty and 3 indicadores
            // gives those 3, again as the same list instance.
            if (indicadores != null && indicadores.Count > 0) return indicadores;
            // With both lists null or empty, each call returns a new empty list. Anything added to
            // it is not stored in the plan.
            return new List<DashboardPlanItem>();
        }
    }
}

public class HtmlTemplateBindings
{
    public List<string> Fields { get; set; } = new List<string>();
    public List<string> Measures { get; set; } = new List<string>();
}

/// <summary>
/// A single planned component. Members without initializers (comp, type, title, field, formula,
/// summary, format, icon, chartType, categoryField, valueFields, fields) start as null. The
/// template and formula members start with the defaults shown.
/// </summary>
public class DashboardPlanItem
{
    public string comp { get; set; }
    public string type { get; set; }
    public string title { get; set; }
    public string field { get; set; }


    // NOVOS CAMPOS
    public string AutomaticJavascript { get; set; } = "";
    public string componentName { get; set; } = "";
    public string dataSourceName { get; set; } = "";
    public string dataMember { get; set; } = "";
    /// <summary>
    /// Defaults to false, unlike ScrollOverflow, which defaults to true.
    /// </summary>
    public bool AllowScripts { get; set; }

    public string formula { get; set; }
    public string summary { get; set; }
    public string format { get; set; }

    public string icon { get; set; }

    public string chartType { get; set; }
    public string categoryField { get; set; }
    /// <summary>
    /// valueFields and fields have no initializer and may be null, while bindings is always created
    /// with two empty lists.
    /// </summary>
    public List<string> valueFields { get; set; }
    public List<string> fields { get; set; }
    public string seriesField { get; set; } = "";
    public HtmlTemplateBindings bindings { get; set; } = new HtmlTemplateBindings();

    // CARD TEMPLATE HTML
    public string HtmlTemplate { get; set; } = "";
    public string CssStyles { get; set; } = "";
    /// <summary>
    /// Starts as "first" and RenderMode as "single". An item built without these members keeps
    /// those values.
    /// </summary>
    public string RowMode { get; set; } = "first";
    public string RenderMode { get; set; } = "single";
    public string RowSeparator { get; set; } = "";
    public string EmptyValueText { get; set; } = "Sem dados";
    public bool ScrollOverflow { get; set; } = true;

    // FORMULA CENTRALIZADA
    public string formulaType { get; set; } = "number";
    public string description { get; set; } = "";
}
/// <summary>
/// Sealed with init-only members, so values can only be set in an object initializer or at
/// construction. Strings start empty rather than null, and Arquivos starts as an empty array.
/// </summary>
public sealed class MetaNotificacaoResultado
{
    public string Condicao { get; init; } = string.Empty;
    public string Whatsapp { get; init; } = string.Empty;
    public string Mensagem { get; init; } = string.Empty;
    public string Empresa { get; init; } = string.Empty;
    public string Modulo { get; init; } = string.Empty;
    public string DashboardId { get; init; } = string.Empty;
    public string ComponentId { get; init; } = string.Empty;
    public string MetaOpcoes { get; init; } = string.Empty;
    /// <summary>
    /// Exposed as IReadOnlyList, so callers get no add or remove through this property.
    /// </summary>
    public IReadOnlyList<string> Arquivos { get; init; } = Array.Empty<string>();
}


/// <summary>
/// Plan request whose LinhaCache is an untyped object, with the cache's description in
/// LinhaCacheMeta.
/// </summary>
public class GerarPlanoIARequest
{
    public string Tipo { get; set; }
    public string Pergunta { get; set; }
    public string primeira { get; set; }

    /// <summary>
    /// Typed object, so any row shape can be assigned. Readers must inspect it at runtime, unlike
    /// the typed list in GerarPlanoEstoqueIARequest.
    /// </summary>
    public object LinhaCache { get; set; }

    public LinhaCacheMeta LinhaCacheMeta { get; set; }
}

public class LinhaCacheMeta
{
    public string Tipo { get; set; }
    public string FiltroSituacao { get; set; }
    public int TotalLinhasVisiveis { get; set; }
}

public class LinhaCacheDto
{
    public string campo { get; set; }
    /// <summary>
    /// Null until assigned. slope and previsao are decimals that default to 0.
    /// </summary>
    public List<decimal> vendas { get; set; }
    public decimal slope { get; set; }
    public decimal previsao { get; set; }
}

/// <summary>
/// Broad request that carries the question, prompt, history, indicators, AI model settings and
/// ticket contact details together.
/// </summary>
public class GerarSaudeIARequest
{

    public string arquivopdf { get; set; }
    public string historico { get; set; }
    public string Pergunta { get; set; }
    public string Prompt { get; set; }
    /// <summary>
    /// Untyped object, so whatever result shape is sent is kept without conversion.
    /// </summary>
    public object Resultado { get; set; }
    public string tp { get; set; }

    public string dashboardId { get; set; }
    public string itemName   { get; set; }

    public List<IndicadorSaudeDto> Indicadores { get; set; }

    /// <summary>
    /// Defaults to false, like ignorarTicketSuporte. Both are opt-in switches.
    /// </summary>
    public bool somenteInstrucoes { get; set; }

    public string canal { get; set; }
    public string perguntaTicket { get; set; }
    public string solicitante { get; set; }
    public string contato { get; set; }
    public string empresaOrigem { get; set; }
    public string portalUsuarioId { get; set; }

    public string modeloIA { get; set; }
    public string esforcoIA { get; set; }

    // Read by GerarIASaude and its support ticket.
    public bool ignorarTicketSuporte { get; set; }
    public string descricaoProblema { get; set; }
    public string narrativa { get; set; }
    public string iaSaudeAppend { get; set; }
    public string instrucoes { get; set; }
    public string modulo { get; set; }
    public string lempresa { get; set; }
    public string login { get; set; }
    public string whatsapp { get; set; }
    public string dashid { get; set; }
}

public class InstrucoesInsightIARequest
{
    public string dashboardId { get; set; }
    public string instrucoes { get; set; }
    public string itemName { get; set; }
}

public class InsightIAConfig
{
    /// <summary>
    /// Initialized to an empty list, so a config with no files still enumerates safely.
    /// </summary>
    public List<InsightIAArquivo> arquivos { get; set; } = new List<InsightIAArquivo>();
}

public class InsightIAArquivo
{
    public string id { get; set; }
    public string nome { get; set; }
}

public class ExcluirArquivoInsightIARequest
{
    public string dashboardId { get; set; }
    public string itemName { get; set; }
    public string arquivoId { get; set; }
}

public class IndicadorSaudeDto
{
    public string item { get; set; }
    public string campo { get; set; }
    /// <summary>
    /// The decimal aggregates default to 0, so a missing value cannot be told apart from a real
    /// zero.
    /// </summary>
    public decimal soma { get; set; }
    public decimal media { get; set; }
    public decimal max { get; set; }
}

public class LinhaEstoqueIaDto
{
    public string Codigo { get; set; }
    public string Produto { get; set; }
    public string Categoria { get; set; }
    /// <summary>
    /// All numeric columns are decimal and default to 0. Situacao and Acao are free strings with no
    /// fixed set of values here.
    /// </summary>
    public decimal EstoqueAtual { get; set; }
    public decimal DiasDesejados { get; set; }
    public decimal DiasEstoque { get; set; }
    public decimal Giro { get; set; }
    public decimal CapitalEstoque { get; set; }
    public decimal MargemPct { get; set; }
    public string Situacao { get; set; }
    public string Acao { get; set; }
    public decimal SugestaoCompra { get; set; }
    public decimal RiscoPct { get; set; }
}

/// <summary>
/// Stock plan request with a typed list of rows, as opposed to the object-typed LinhaCache of
/// GerarPlanoIARequest.
/// </summary>
public class GerarPlanoEstoqueIARequest
{
    public string Pergunta { get; set; }
    /// <summary>
    /// No initializer, so it is null unless assigned.
    /// </summary>
    public List<LinhaEstoqueIaDto> LinhaCache { get; set; }
}

public class PdfUploadRecord
{
    public string Id { get; set; }
    public string NomeArquivo   { get; set; }
    public string NomeAmigavel { get; set; } = "";
    public string TipoDocumento { get; set; }
    public string Competencia   { get; set; }
    public string EmpresaDocumento { get; set; } = "";
    public string EmpresaPastaId { get; set; } = "";
    public string EmpresaPastaNome { get; set; } = "";
    public string MesAnoPasta { get; set; } = "";
    public string Usuario       { get; set; }
    /// <summary>
    /// Non-nullable, so an unset value is DateTime.MinValue. The later timestamps are nullable
    /// instead.
    /// </summary>
    public DateTime DataHora    { get; set; }
    public string NomeArquivoFisico { get; set; }
    public string ImagemApresentacao { get; set; } = "";
    public string NomeImagemApresentacao { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Projeto { get; set; } = "";
    public List<PdfAnalysisRecord> Analises { get; set; } = new List<PdfAnalysisRecord>();
    public PdfAccountantNote NotaResumoContador { get; set; }
    public PdfAccountantNote NotaResumoInterna { get; set; }
    /// <summary>
    /// Both note dictionaries use StringComparer.OrdinalIgnoreCase. For example, keys "Liquidez"
    /// and "LIQUIDEZ" refer to the same entry, and a second add with either casing fails as a
    /// duplicate.
    /// </summary>
    public Dictionary<string, PdfAccountantNote> NotasIndicadores { get; set; } = new Dictionary<string, PdfAccountantNote>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PdfAccountantNote> NotasInternasIndicadores { get; set; } = new Dictionary<string, PdfAccountantNote>(StringComparer.OrdinalIgnoreCase);
    public PdfAccountantNote NotaIndicadoresGeral { get; set; }
    public PdfAccountantNote NotaIndicadoresGeralInterna { get; set; }
    public string PromptApresentacao { get; set; } = "";
    public string ArquivoComplementarApresentacao { get; set; } = "";
    public string NomeArquivoComplementarApresentacao { get; set; } = "";
    public string ModeloPdfApresentacao { get; set; } = "";
    public string NomeModeloPdfApresentacao { get; set; } = "";
    public string TemplateHtmlApresentacao { get; set; } = "";
    public string TemplateCssApresentacao { get; set; } = "";
    public string ResultadoApresentacao { get; set; } = "";
    /// <summary>
    /// Null until a presentation is produced, which distinguishes never from a default date.
    /// </summary>
    public DateTime? DataHoraApresentacao { get; set; }
    /// <summary>
    /// False by default. DataHoraPublicacao stays null and PublicadoPor stays empty until they are
    /// assigned.
    /// </summary>
    public bool Publicado { get; set; }
    public DateTime? DataHoraPublicacao { get; set; }
    public string PublicadoPor { get; set; } = "";
    public List<PdfDocumentAccess> Compartilhamentos { get; set; } = new List<PdfDocumentAccess>();
}

public class PdfAccountantNote
{
    public DateTime DataHora { get; set; }
    public string Texto { get; set; } = "";
    public string Usuario { get; set; } = "";
}

/// <summary>
/// Per-login permissions on a document. A new entry grants viewing of the document, indicators and
/// summary by default, while presentation, note editing, reprocessing and generation default to
/// false.
/// </summary>
public class PdfDocumentAccess
{
    public string Login { get; set; } = "";
    public string Papel { get; set; } = "";
    /// <summary>
    /// The three view flags default to true, so an entry with only Login set can already see these
    /// parts.
    /// </summary>
    public bool VerDocumento { get; set; } = true;
    public bool VerIndicadores { get; set; } = true;
    public bool VerResumo { get; set; } = true;
    /// <summary>
    /// Defaults to false, like the edit and action flags below.
    /// </summary>
    public bool VerApresentacao { get; set; }
    public bool EditarNotas { get; set; }
    public bool Reprocessar { get; set; }
    public bool GerarApresentacao { get; set; }
}

public class PdfAnalysisRecord
{
    public string Id { get; set; }
    public string Nome { get; set; }
    public string Modo { get; set; }
    public string TipoDocumento { get; set; }
    public DateTime DataHora { get; set; }
    public string Resultado { get; set; }
    /// <summary>
    /// When true, DataHoraEdicao and EditadoPor are expected to carry who edited and when. Nothing
    /// here enforces that they are set.
    /// </summary>
    public bool EditadoManualmente { get; set; }
    public DateTime? DataHoraEdicao { get; set; }
    public string EditadoPor { get; set; } = "";
}

public class AnalyzeDocRequest
{
    public string DocId { get; set; }
    public string Nome { get; set; }
    public string Modo { get; set; }
    /// <summary>
    /// Salvar defaults to true, while Reprocessar defaults to false.
    /// </summary>
    public bool Salvar { get; set; } = true;
    public bool Reprocessar { get; set; }
    public string ModeloIA { get; set; }
    public string EsforcoIA { get; set; }
    // Read by the background analysis of an uploaded document (DefaultWebController.Analyze).
    public string FileGuid { get; set; }
    public string Prompt { get; set; }
    public string Endpoint { get; set; }
    public string GeminiVersionId { get; set; }
}

public class CentralContabilNotaRequest
{
    public string DocId { get; set; }
    public string Tipo { get; set; }
    public string IndicadorKey { get; set; }
    public string Texto { get; set; }
    /// <summary>
    /// Defaults to false, so a note request without this flag is treated as a non-internal note.
    /// </summary>
    public bool Interna { get; set; }
}

public class CentralContabilEdicaoAnaliseRequest
{
    public string DocId { get; set; }
    public string Modo { get; set; }
    public string Resultado { get; set; }
}
}
