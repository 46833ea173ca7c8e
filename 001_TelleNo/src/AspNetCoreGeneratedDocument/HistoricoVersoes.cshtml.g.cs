#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Ajuda_HistoricoVersoes), @"mvc.1.0.view", @"/Views/Ajuda/HistoricoVersoes.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Routing;
    
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Routing;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using global::Microsoft.AspNetCore.Mvc.Diagnostics;

    #line default
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"bce13ad33348feea116c1fa9303ee22e6afbe29487cff782a39eb4bce29afc18", @"/Views/Ajuda/HistoricoVersoes.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Ajuda/HistoricoVersoes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Ajuda_HistoricoVersoes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.IReadOnlyCollection<TelleNo.Architecture.Web.Controllers.HistoricoVersaoAjudaItem>>
    #nullable disable
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            Layout = "_Layout";
            string[] categorias =
                {
                "Administração",
                "Dashboard",
                "BI",
                "Relatórios",
                "Outros"
            };
            WriteLiteral("\n<style>\n    .historico-ajuda{font-family:Inter,\"Segoe UI Variable\",\"Segoe UI\",Roboto,Arial,sans-serif;color:#263246}.historico-ajuda-cabecalho{display:flex;align-items:flex-end;justify-content:space-between;gap:12px;margin-bottom:8px}.historico-ajuda-cabecalho h2{margin:0;color:#182334;font-size:20px;font-weight:650}.historico-ajuda-cabecalho p{margin:2px 0 0;color:#6c7685;font-size:11.5px}.historico-ajuda-voltar{color:#177f96;font-size:12px;font-weight:600;text-decoration:none}\n    .historico-ajuda-filtro{display:grid;grid-template-columns:minmax(0,1fr) 240px;gap:8px;padding:8px 10px;margin-bottom:7px;border:1px solid #dfe5ec;border-radius:9px;background:#fff;box-shadow:0 4px 12px rgba(31,42,55,.035)}.historico-ajuda-filtro label{display:grid;gap:3px;margin:0;font-size:10.5px}.historico-ajuda-filtro input,.historico-ajuda-filtro select{height:34px;padding:5px 9px;border:1px solid #ccd5df;border-radius:7px;background:#fff;color:#263246;font-size:12px}\n    .historico-ajuda-contagem{margin:0 0 6px;color:#6c7685;font-size:11px}.historico-ajuda-contagem strong{color:#177f96;font-size:14px}.historico-ajuda-lista{position:relative;display:grid;gap:6px;padding-left:19px}.historico-ajuda-lista:before{content:\"\";position:absolute;left:6px;top:9px;bottom:9px;width:2px;background:#dfe5ec}.historico-ajuda-item{position:relative;padding:9px 12px;border:1px solid #dfe5ec;border-radius:9px;background:#fff;box-shadow:0 4px 12px rgba(31,42,55,.03)}.historico-ajuda-item:before{content:\"\";position:absolute;left:-19px;top:15px;width:10px;height:10px;border:2px solid #f3f5f7;border-radius:50%;background:#177f96;box-shadow:0 0 0 2px #dfe5ec}.historico-ajuda-item header{display:flex;align-items:center;justify-content:space-between;gap:10px}.historico-ajuda-categoria{display:inline-flex;padding:2px 7px;border-radius:999px;background:#eaf4f7;color:#177f96;font-size:9.5px;font-weight:700;text-transform:uppercase;letter-spacing:.04em}.historico-ajuda-item time{color:#7c8796;font-size:10px}.historico-ajuda-item p{margin:6px 0 0;white-space:pre-wrap;color:#3d4858;font-size:12px;line-height:1.45}.historico-ajuda-vazio{padding:25px;text-align:center;border:1px solid #dfe5ec;border-radius:9px;background:#fff;color:#6c7685}\n    ");
            WriteLiteral("@media(max-width:600px){.historico-ajuda-cabecalho,.historico-ajuda-item header{align-items:flex-start;flex-direction:column}}\n</style>\n\n<div class=\"container-fluid\"><div class=\"tile historico-ajuda\">\n    <header class=\"historico-ajuda-cabecalho\"><div><h2>Histórico de Versões</h2><p>Acompanhe melhorias e novas funcionalidades disponibilizadas no MyBI.</p></div><a class=\"historico-ajuda-voltar\"");
            BeginWriteAttribute("href", " href=\"", 2842, "\"", 2878, 1);
#nullable restore
#line 35 "HistoricoVersoes.cshtml"
WriteAttributeValue("", 2849, Url.Action("Ajuda", "Ajuda"), 2849, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">← Voltar para Ajuda</a></header>\n    <div class=\"historico-ajuda-filtro\"><label>Pesquisar<input id=\"historicoAjudaPesquisa\" type=\"search\" autocomplete=\"off\" placeholder=\"Digite uma palavra ou trecho da alteração...\" /></label><label>Categoria<select id=\"historicoAjudaCategoria\">");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bce13ad33348feea116c1fa9303ee22e6afbe29487cff782a39eb4bce29afc187886", async() => {
                WriteLiteral("Todas");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
#nullable restore
#line 40 "HistoricoVersoes.cshtml"
             foreach (var categoria in categorias)
            {

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bce13ad33348feea116c1fa9303ee22e6afbe29487cff782a39eb4bce29afc189229", async() => {
#nullable restore
#line 41 "HistoricoVersoes.cshtml"
                                 Write(categoria);

#line default
#line hidden
#nullable disable
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 41 "HistoricoVersoes.cshtml"
                              WriteLiteral(categoria);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
#nullable restore
#line 42 "HistoricoVersoes.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("</select></label></div>\n");
#nullable restore
#line 44 "HistoricoVersoes.cshtml"
     if (!string.IsNullOrWhiteSpace(ViewBag.HistoricoVersoesErro as string))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"historico-ajuda-vazio\">");
#nullable restore
#line 46 "HistoricoVersoes.cshtml"
                                      Write(ViewBag.HistoricoVersoesErro);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 47 "HistoricoVersoes.cshtml"
    }
    else
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <p class=\"historico-ajuda-contagem\"><strong id=\"historicoAjudaTotal\">");
#nullable restore
#line 49 "HistoricoVersoes.cshtml"
                                                                    Write(Model.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> alteração(ões)</p>\n        <div class=\"historico-ajuda-lista\">");
#nullable restore
#line 50 "HistoricoVersoes.cshtml"
          
            foreach (var item in Model)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("<article class=\"historico-ajuda-item\" data-categoria=\"");
#nullable restore
#line 52 "HistoricoVersoes.cshtml"
                                                                          Write(item.Categoria);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-pesquisa=\"");
#nullable restore
#line 52 "HistoricoVersoes.cshtml"
                                                                                              Write(item.Categoria);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 52 "HistoricoVersoes.cshtml"
                                                                                                           Write(item.Texto);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"><header><span class=\"historico-ajuda-categoria\">");
#nullable restore
#line 52 "HistoricoVersoes.cshtml"
                                                                                                                                                                       Write(item.Categoria);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 52 "HistoricoVersoes.cshtml"
                                                                                                                                                                                    if (item.DataHoraUtc.HasValue)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("<time>");
#nullable restore
#line 53 "HistoricoVersoes.cshtml"
                        Write(item.DataHoraUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</time>");
#nullable restore
#line 53 "HistoricoVersoes.cshtml"
                                                                                          }

#line default
#line hidden
#nullable disable
            WriteLiteral("</header><p>");
#nullable restore
#line 54 "HistoricoVersoes.cshtml"
                          Write(item.Texto);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p></article>");
#nullable restore
#line 54 "HistoricoVersoes.cshtml"
                      }
            

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n        <div id=\"historicoAjudaVazio\" class=\"historico-ajuda-vazio\" hidden>Nenhuma alteração encontrada nesta categoria.</div>\n");
#nullable restore
#line 58 "HistoricoVersoes.cshtml"
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\n\n<script>\n    (()=>{const search=document.getElementById(\"historicoAjudaPesquisa\"),select=document.getElementById(\"historicoAjudaCategoria\"),total=document.getElementById(\"historicoAjudaTotal\"),empty=document.getElementById(\"historicoAjudaVazio\"),items=[...document.querySelectorAll(\".historico-ajuda-item\")];if(!search||!select||!total)return;const normalize=value=>(value||\"\").normalize(\"NFD\").replace(/[\\u0300-\\u036f]/g,\"\").toLowerCase();const apply=()=>{const terms=normalize(search.value).split(/\\s+/).filter(Boolean),category=normalize(select.value);let count=0;items.forEach(item=>{const show=(!category||normalize(item.dataset.categoria)===category)&&terms.every(term=>normalize(item.dataset.pesquisa).includes(term));item.hidden=!show;if(show)count++;});total.textContent=count;if(empty)empty.hidden=count!==0;};search.addEventListener(\"input\",apply);select.addEventListener(\"change\",apply);apply();})();\n</script>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Collections.Generic.IReadOnlyCollection<TelleNo.Architecture.Web.Controllers.HistoricoVersaoAjudaItem>> Html { get; private set; }
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591
