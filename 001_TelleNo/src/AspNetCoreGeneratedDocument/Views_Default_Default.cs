/*
 * Renders the BI pivot screen. ExecuteAsync first normalises the ViewBag switches and copies the
 * module, field specs, calculated fields and date labels into page fields. It then writes the
 * header form, the export picker filled by FormatosETextos, and a DevExtreme PivotGrid. The grid's
 * builder callbacks read those page fields, so ExecuteAsync must fill them before the grid is
 * built. NextAreaIndex keeps per-area counters that field configuration draws from in call order.
 * The helpers below derive the currency from a culture and pull column names out of
 * calculated-field formulas.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using DevExtreme.AspNet.Mvc;
using DevExtreme.AspNet.Mvc.Builders;

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Default_Default), @"mvc.1.0.view", @"/Views/Default/Default.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"e5411dd44a3c8a5634bd76c0e4bd015eb2cfeabaa2afbfd95f3c2c47e1340c85", @"/Views/Default/Default.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Default/Default.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed partial class Views_Default_Default : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Storage key of the grid layout, "pivot_" plus the module, so a module "vendas" keeps its
        /// layout under "pivot_vendas", apart from other modules.
        /// </summary>
        private string fieldname;
        private string fieldsc;
        /// <summary>
        /// Field specs split on "||" with empty entries dropped: "a**b||||c" gives two entries.
        /// </summary>
        private string[] vfields;
        /// <summary>
        /// Date labels from the controller; empty when ViewBag.LabelsDatas is missing or of another
        /// type, because the as-cast yields null.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> labelsDatas;

        /// <summary>
        /// Layout is saved and loaded by the client functions custom_save and custom_load under the
        /// key in fieldname; this runs while the grid is built, after ExecuteAsync has set
        /// fieldname.
        /// </summary>
        internal void ConfigureStateStoring(PivotGridStateStoringBuilder s) {
            s.CustomSave("function() { return custom_save('nao');}").CustomLoad("function() { return custom_load();}").Type(StateStoringType.Custom).Enabled(true).StorageKey(fieldname);
        }

        /// <summary>
        /// With remote operations the server does the grouping. Each load is a POST to
        /// PivotGridData's Get action, and the client function prepara is called on every request
        /// to supply pc. Failures go to the client handler pivotLoadError.
        /// </summary>
        internal void ConfigureDataSource(PivotGridDataSourceBuilder<object> d) {
            d.RemoteOperations(true).OnLoadError("pivotLoadError").Store(q=>q.Mvc().Controller("PivotGridData").LoadAction("Get").LoadMethod("Post").LoadParams(new {pc = new JS("function() { return prepara();  }") })).Fields(ConfigureFields);
        }

        #pragma warning disable 1998
        /// <summary>
        /// The BI pivot screen: the export picker and the pivot grid built from the fields the
        /// controller lists (ViewBag.fields, "||"-separated "**" specs), its calculated fields
        /// (ViewBag.fieldsc) and date labels (ViewBag.LabelsDatas). Unset switches count as off.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // A null switch becomes false; a value the controller set is kept as it is.
            ViewBag.areaselecao = ViewBag.areaselecao ?? false;
            ViewBag.mostrarncampos = ViewBag.mostrarncampos ?? false;
            ViewBag.bloquear = ViewBag.bloquear ?? false;
            ViewBag.fixarexp = ViewBag.fixarexp ?? false;
            ViewBag.culture = ViewBag.culture ?? "pt-BR";
            // ViewBag.modulo wins over the query string; when both are absent the query gives an
            // empty string, so the key is just "pivot_".
            string modulo = Convert.ToString(ViewBag.modulo ?? Context.Request.Query["modulo"].ToString());
            fieldname = "pivot_" + modulo;
            fieldsc = Convert.ToString(ViewBag.fieldsc) ?? "";
            vfields = (Convert.ToString(ViewBag.fields) ?? "").Split("||", StringSplitOptions.RemoveEmptyEntries);
            labelsDatas = ViewBag.LabelsDatas as Dictionary<string, Dictionary<string, string>> ?? new Dictionary<string, Dictionary<string, string>>();
            // The texts object writes through this page, so its labels land in the same output
            // stream, in the order they are awaited.
            var textos = new FormatosETextos { pagina = this };
            // The header as the BIWebIA-Net Default.cshtml writes it: the company logo, when there is one, and the title.
            using (Html.BeginForm("Login", "Login", FormMethod.Post))
            {
                string logo = Convert.ToString(ViewBag.logotipoempresa) ?? "";
                // The img tag is written only for a non-empty logo path, so no broken image
                // appears when there is none.
                if (!string.IsNullOrEmpty(logo))
                {
                    WriteLiteral("<img");
                    BeginWriteAttribute("src", " src=\"", 0, "\"", 0, 1);
                    // The logo path goes in as a non-literal value, so Razor HTML-encodes it
                    // inside the src attribute.
                    WriteAttributeValue("", 0, logo, 0, 0, false);
                    EndWriteAttribute();
                    WriteLiteral(" alt=\"Logo\" style=\"height:24px; margin-right:8px;\" />");
                }
                WriteLiteral("<span id=\"Labelm\">");
                // Write HTML-encodes the title text.
                Write(ViewBag.LabelmText);
                WriteLiteral("</span>");
            }
            // Option values (xlsx, csv, html, pdf, png, email) are what the client reads; the
            // empty value marks the placeholder.
            WriteLiteral("\r\n<select id=\"exportar\">\r\n<option value=\"\">");
            await textos.OpcaoSelecione();
            WriteLiteral("</option>\r\n<option value=\"xlsx\">");
            await textos.OpcaoExcel();
            WriteLiteral("</option>\r\n<option value=\"csv\">");
            await textos.OpcaoCsv();
            WriteLiteral("</option>\r\n<option value=\"html\">");
            await textos.OpcaoHtml();
            WriteLiteral("</option>\r\n<option value=\"pdf\">");
            await textos.OpcaoPdf();
            WriteLiteral("</option>\r\n<option value=\"png\">");
            await textos.OpcaoImagem();
            WriteLiteral("</option>\r\n<option value=\"email\">");
            await textos.OpcaoEnviarPorEmail();
            WriteLiteral("</option>\r\n</select>\r\n");
            // The Configure callbacks run here while the grid markup is built, which is why the
            // page fields above must already be set.
            Write(global::DevExtreme.AspNet.Mvc.HtmlHelperExtensions.DevExtreme(Html).PivotGrid().ID("pivotgrid")
                .FieldChooser(ConfigureFieldChooser)
                .FieldPanel(ConfigureFieldPanel)
                .StateStoring(ConfigureStateStoring)
                .DataSource(ConfigureDataSource));
            WriteLiteral("\r\n");
        }
        #pragma warning restore 1998

        /// <summary>The fields of the data source, built by the field closure over this page.</summary>
        internal void ConfigureFields(DevExtreme.AspNet.Mvc.Factories.CollectionFactory<PivotGridDataSourceFieldBuilder<object>> fields) => new ConstrutorCampos { pagina = this }.ConfigureFields(fields);

        /// <summary>
        /// One counter per area for the life of this page instance; it is never reset.
        /// </summary>
        private readonly Dictionary<PivotGridArea, int> areaIndexes = new Dictionary<PivotGridArea, int>();

        /// <summary>The next free position in an area: fields take their place in the order they are added.</summary>
        internal int NextAreaIndex(PivotGridArea area)
        {
            // A missing area leaves next at 0, so the first call for an area returns 0, the next
            // returns 1, and so on.
            areaIndexes.TryGetValue(area, out int next);
            areaIndexes[area] = next + 1;
            return next;
        }

        /// <summary>The ISO currency of a culture name ("pt-BR" gives "BRL"); BRL when the culture has no region.</summary>
        internal string GetCurrencyFromCulture(object culture)
        {
            try
            {
                // "pt-BR" gives region BR and "BRL". A neutral culture such as "pt" makes
                // RegionInfo throw ArgumentException, and an unknown name throws
                // CultureNotFoundException, which derives from it; both end in "BRL".
                return new System.Globalization.RegionInfo(System.Globalization.CultureInfo.GetCultureInfo(Convert.ToString(culture) ?? "pt-BR").Name).ISOCurrencySymbol;
            }
            catch (ArgumentException)
            {
                return "BRL";
            }
        }

        /// <summary>The formula of a calculated field as the grid's summary expression (the controller's rule).</summary>
        internal string BuildCalculateSummaryValue(string formula) => TelleNo.Architecture.Web.Controllers.DefaultController.BuildCalculateSummaryValue(formula);

        /// <summary>
        /// Matches identifiers that are not followed by "(", so function names are skipped and
        /// numbers never match: "ROUND(venda/qtd, 2)" yields venda and qtd.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex campoFormula = new System.Text.RegularExpressions.Regex(@"\b[A-Za-z_][A-Za-z0-9_]*\b(?!\s*\()");

        /// <summary>The column names that the formulas of the calculated fields (name**caption**formula**format, "||"-separated) refer to.</summary>
        internal HashSet<string> ExtrairCamposCalculadosUtilizados(string campos)
        {
            // Case-insensitive, so "Venda" and "venda" count once.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in (campos ?? "").Split("||", StringSplitOptions.RemoveEmptyEntries))
            {
                string[] partes = item.Split("**");
                // Only entries with a third part have a formula: "lucro**Lucro**venda-custo**n2"
                // adds venda and custo, while "lucro**Lucro" adds nothing.
                if (partes.Length > 2)
                    foreach (System.Text.RegularExpressions.Match m in campoFormula.Matches(partes[2]))
                        usados.Add(m.Value);
            }
            return usados;
        }

        /// <summary>The first column a formula refers to (function names excluded), or "" when it names none.</summary>
        internal string ExtrairPrimeiroCampoFormula(string formula)
        {
            // "SUM(x)" gives "x"; a null or empty formula gives "".
            var m = campoFormula.Match(formula ?? "");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// These properties are filled by the framework when the page is activated, before
        /// ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
