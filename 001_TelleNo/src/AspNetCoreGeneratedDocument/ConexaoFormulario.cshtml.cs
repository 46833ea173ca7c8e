/*
 * Renders the connection form as HTML from values the controller leaves in ViewBag, since the page
 * has no typed model. ExecuteAsync writes the markup top to bottom: a heading, the company, name,
 * server and database inputs, two dropdowns built with the injected Html helper, and a list of the
 * integrations flagged as set up. Each input value goes through BeginWriteAttribute,
 * WriteAttributeValue and EndWriteAttribute, which HTML-encode it. The tag helper fields and the
 * lazily built scope manager are shared page state that ExecuteAsync itself does not touch.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Conexoes_ConexaoFormulario), @"mvc.1.0.view", @"/Views/Conexoes/ConexaoFormulario.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    // Because the page derives from RazorPage<dynamic>, every value is read from the dynamic
    // ViewBag. A missing key yields null rather than an error, and each check below relies on
    // that.
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"6b9159e5b55d1acbff4fbcba0bc9d42a05f6cf2ef89e39281c9075e0ade49e12", @"/Views/Conexoes/ConexaoFormulario.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Views/Conexoes/ConexaoFormulario.cshtml")]
    #nullable restore
    internal sealed partial class Views_Conexoes_ConexaoFormulario : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private string __tagHelperStringValueBuffer = null;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The manager is built on first access and then reused. It is handed the page's
                // StartTagHelperWritingScope and EndTagHelperWritingScope so that tag helper
                // output is captured in a buffer.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Blazor compatibility")]
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;

        #pragma warning disable 1998
        /// <summary>
        /// The connection form: company, name, type and owner of the connection, with the lists the
        /// controller puts in ViewBag (tipoconexao, usuario) and the integrations it found set up.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Write HTML-encodes the label, so any markup in LabelmText shows as text.
            WriteLiteral("<h1 id=\"Labelm\">");
            Write(ViewBag.LabelmText);
            WriteLiteral("</h1>\r\n<form method=\"post\" id=\"form\" class=\"form-signin\">\r\n    <label>Empresa</label>\r\n    <input type=\"text\" id=\"txtNomeEmpresa\" name=\"txtNomeEmpresa\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            // Prefers txtNomeEmpresa and falls back to vempresa only when it is null. For example,
            // null and "X" give value="X", while an empty txtNomeEmpresa still wins and gives
            // value="".
            WriteAttributeValue("", 0, ViewBag.txtNomeEmpresa ?? ViewBag.vempresa, 0, 0, false);
            EndWriteAttribute();
            // Only an explicit false makes the field readonly. When the key is unset, null
            // compared with false is false, so the field stays editable. A readonly input, unlike
            // a disabled one, is still posted.
            if (ViewBag.txtNomeEmpresaEnabled == false)
            {
                WriteLiteral(" readonly");
            }
            WriteLiteral(" />\r\n    <label>Nome</label>\r\n    <input type=\"text\" id=\"nome\" name=\"nome\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            WriteAttributeValue("", 0, ViewBag.nome, 0, 0, false);
            EndWriteAttribute();
            // An existing connection keeps its name and type: the controller marks both "disabled".
            if (ViewBag.nomedis == "disabled")
            {
                // Browsers leave disabled inputs out of the submitted form, so a post for an
                // existing connection carries no nome field.
                WriteLiteral(" disabled");
            }
            WriteLiteral(" />\r\n    <label>Tipo de conexão</label>\r\n");
            // The pattern match writes the dropdown only when the controller stored a sequence of
            // SelectListItem. If the key is null or holds another type, just the label is
            // rendered.
            if (ViewBag.tipoconexao is global::System.Collections.Generic.IEnumerable<SelectListItem> tipos)
            {
                // The disabled variant renders the same list but read-only in the browser. As with
                // nome, a disabled select is not posted, so tipoconexao is missing from that
                // request.
                Write(ViewBag.tipodis == "disabled"
                    ? Html.DropDownList("tipoconexao", tipos, new { @class = "form-select", disabled = "disabled" })
                    : Html.DropDownList("tipoconexao", tipos, new { @class = "form-select" }));
            }
            WriteLiteral("\r\n    <label>Servidor</label>\r\n    <input type=\"text\" id=\"servidor\" name=\"servidor\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            WriteAttributeValue("", 0, ViewBag.servidor, 0, 0, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n    <label>Banco de dados</label>\r\n    <input type=\"text\" id=\"datasource\" name=\"datasource\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            WriteAttributeValue("", 0, ViewBag.datasource, 0, 0, false);
            EndWriteAttribute();
            WriteLiteral(" />");
            WriteLiteral("\r\n    <label>Usuário</label>\r\n");
            // Unlike the connection type, the user list is never disabled, so a user can always be
            // chosen and posted.
            if (ViewBag.usuario is global::System.Collections.Generic.IEnumerable<SelectListItem> usuarios)
            {
                Write(Html.DropDownList("usuario", usuarios, new { @class = "form-select" }));
            }
            WriteLiteral("\r\n    <ul id=\"integracoes\">\r\n");
            // The token flags are compared with the string "1". Any other value, or no value at
            // all, leaves the item out.
            if (ViewBag.google_access_token == "1") WriteLiteral("        <li>Google Drive</li>\r\n");
            if (ViewBag.odpessoal_access_token == "1") WriteLiteral("        <li>OneDrive pessoal</li>\r\n");
            // These flags are compared with the boolean true, so they must be stored as bools. An
            // unset key gives null, which leaves the item out.
            if (ViewBag.sharepoint_configurado == true) WriteLiteral("        <li>SharePoint</li>\r\n");
            if (ViewBag.onedrive_configurado == true) WriteLiteral("        <li>OneDrive</li>\r\n");
            if (ViewBag.beltaro_configurado == true) WriteLiteral("        <li>Beltaro</li>\r\n");
            WriteLiteral("    </ul>\r\n</form>\r\n");
        }
        #pragma warning restore 1998

        /// <summary>
        /// The view engine sets these properties when the page is activated, before ExecuteAsync
        /// runs. Html must therefore be ready before the dropdown calls above use it.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
