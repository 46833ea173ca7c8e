/*
 * Renders the knowledge-base help page from a read-only collection of articles. The model's
 * distinct subjects fill a category dropdown. Then either an error message taken from ViewBag is
 * shown, or every article is shown as a card. Each card carries data attributes that an inline
 * script reads to filter the cards in the browser. The script matches search words without regard
 * to case or accents, and it matches the chosen category. As cards are filtered, it keeps the
 * visible count and the "no results" message up to date.
 */
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Ajuda_BaseConhecimento), @"mvc.1.0.view", @"/Views/Ajuda/BaseConhecimento.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    
    #line default
    #line hidden

    #nullable restore

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"4e57c95fc22e59fecb7a5b5e3a99550b8ae1bd4cce48906d71a74f91ab4648f2", @"/Views/Ajuda/BaseConhecimento.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Ajuda/BaseConhecimento.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Ajuda_BaseConhecimento : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.IReadOnlyCollection<TelleNo.Architecture.Web.Controllers.BaseConhecimentoAjudaArtigo>>
    {
        /// <summary>
        /// Holds the context of the option element being rendered. It is replaced by each Begin
        /// call and restored by the matching End call, so it is only valid between that pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Receives the rendered value attribute of each subject option before that value is handed
        /// to the option tag helper.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// Backing field for the lazily built scope manager. It stays null until the first option
        /// element is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Builds the scope manager on first access, binding it to this page's writing-scope
        /// methods. Begin and End then push and pop tag-helper contexts in nested order.
        /// </summary>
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
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass, in document order. Markup, the dropdown, the error or
        /// article list, and the filter script must be emitted in this sequence because the script
        /// looks up elements by id once it runs.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Wraps this page in the shared "_Layout" layout.
            Layout = "_Layout";
            // Builds the category list. Subjects that differ only in case collapse into one, and
            // Distinct keeps the first spelling it meets. For example, subjects "Login", "login"
            // and "Acesso" yield ["Acesso", "Login"], ordered with the default string comparer. An
            // empty model leaves only the "Todas" option.
            var assuntos = Model.Select(x => x.Assunto).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();

            WriteLiteral("\n" + @"<style>
    .base-ajuda{font-family:Inter,""Segoe UI Variable"",""Segoe UI"",Roboto,Arial,sans-serif;color:#263246}
    .base-ajuda-cabecalho{display:flex;align-items:flex-end;justify-content:space-between;gap:15px;margin-bottom:14px}
    .base-ajuda-cabecalho h2{margin:0;color:#182334;font-size:22px;font-weight:650}.base-ajuda-cabecalho p{margin:4px 0 0;color:#6c7685;font-size:12px}.base-ajuda-voltar{color:#177f96;font-size:12.5px;font-weight:600;text-decoration:none}
    .base-ajuda-filtros{display:grid;grid-template-columns:minmax(0,1fr) 260px;gap:10px;padding:13px;margin-bottom:14px;border:1px solid #dfe5ec;border-radius:10px;background:#fff;box-shadow:0 6px 18px rgba(31,42,55,.04)}
    .base-ajuda-filtros label{display:grid;gap:5px;color:#263246;font-size:11.5px}.base-ajuda-filtros input,.base-ajuda-filtros select{height:38px;padding:7px 10px;border:1px solid #ccd5df;border-radius:8px;background:#fff;color:#263246;font-size:12.5px;outline:none}.base-ajuda-filtros input:focus,.base-ajuda-filtros select:focus{border-color:#177f96;box-shadow:0 0 0 3px rgba(23,127,150,.1)}
    .base-ajuda-contagem{margin:0 0 10px;color:#6c7685;font-size:12px}.base-ajuda-contagem strong{color:#177f96;font-size:15px}.base-ajuda-lista{display:grid;gap:10px}.base-ajuda-artigo{padding:15px 17px;border:1px solid #dfe5ec;border-radius:10px;background:#fff;box-shadow:0 6px 18px rgba(31,42,55,.035)}
    .base-ajuda-assunto{display:inline-flex;padding:3px 8px;border-radius:999px;background:#eaf4f7;color:#177f96;font-size:10.5px;font-weight:700;text-transform:uppercase;letter-spacing:.04em}.base-ajuda-artigo h3{margin:8px 0 0;color:#263246;font-size:16px;font-weight:650}.base-ajuda-conteudo{margin-top:11px;white-space:pre-wrap;color:#3d4858;font-size:12.5px;line-height:1.58}.base-ajuda-data{display:block;margin-top:10px;padding-top:8px;border-top:1px solid #edf0f3;color:#7c8796;font-size:10.5px}.base-ajuda-vazio{padding:35px;text-align:center;border:1px solid #dfe5ec;border-radius:10px;background:#fff;color:#6c7685}
    @media(max-width:700px){.base-ajuda-filtros{grid-template-columns:1fr}.base-ajuda-cabecalho{align-items:flex-start;flex-direction:column}}
</style>

<div class=""container-fluid""><div class=""tile base-ajuda"">
    <header class=""base-ajuda-cabecalho"">
        <div><h2>Base de Conhecimento</h2><p>Pesquise soluções revisadas pela equipe de suporte FenraVel.</p></div>
        <a class=""base-ajuda-voltar""");
            // Opens the back link's href attribute. Its value is the URL produced for the Ajuda
            // action of the Ajuda controller.
            BeginWriteAttribute("href", " href=\"", 2664, "\"", 2700, 1);
#nullable restore
#line (16,34)-(16,70) "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
WriteAttributeValue("", 2671, Url.Action("Ajuda", "Ajuda"), 2671, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">← Voltar para Ajuda</a>\n    </header>\n    <div class=\"base-ajuda-filtros\">\n        <label>Pesquisar<input id=\"baseAjudaPesquisa\" type=\"search\" autocomplete=\"off\" placeholder=\"Digite uma palavra, assunto ou conteúdo...\" /></label>\n        <label>Categoria<select id=\"baseAjudaAssunto\">");
            // Starts the first option, whose body is the literal "Todas". It is always written
            // before the per-subject options.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4e57c95fc22e59fecb7a5b5e3a99550b8ae1bd4cce48906d71a74f91ab4648f27675", async() => {
                WriteLiteral("Todas");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Gives the "Todas" option the empty value held in the shared static attribute.
            // Because that value is empty, the script's category test lets every article through
            // when this option is selected.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // Runs the option's child content only when the tag helper has not already replaced
            // it, so the inner text is written exactly once.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes this option's scope and restores the outer context before the loop opens the
            // next option.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
#nullable restore
#line 19 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
 // Emits one option per distinct subject. Both the visible text and the value come from the same
 // subject string.
 foreach (var assunto in assuntos)
{

#line default
#line hidden
#nullable disable
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4e57c95fc22e59fecb7a5b5e3a99550b8ae1bd4cce48906d71a74f91ab4648f29013", async() => {
#nullable restore
#line 21 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
Write(assunto);

#line default
#line hidden
#nullable disable
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                // Captures the subject as the option's value attribute. The value goes through a
                // temporary writing scope so it can be read back as a string.
                BeginWriteTagHelperAttribute();
#nullable restore
#line 21 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
WriteLiteral(assunto);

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
#line 21 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
}

#line default
#line hidden
#nullable disable
            // Closes the category select. What follows depends on whether an error message is
            // present.
            WriteLiteral("</select></label>\n    </div>\n");
#nullable restore
#line 23 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
     // The error branch runs only when ViewBag holds a non-blank string. A null, a blank string or
     // a non-string value falls through to the article list. In the error branch no element with
     // id baseAjudaTotal is written, so the script returns early and filtering stays off.
     if (!String.IsNullOrWhiteSpace(ViewBag.BaseConhecimentoErro as string))
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"base-ajuda-vazio\">");
#nullable restore
#line 25 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                 Write(ViewBag.BaseConhecimentoErro);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 26 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
    }
    else
    {

#line default
#line hidden
#nullable disable
            // The count starts at the full model size. The script then rewrites it with the number
            // of visible cards on every input or change event.
            WriteLiteral("        <p class=\"base-ajuda-contagem\"><strong id=\"baseAjudaTotal\">");
#nullable restore
#line 28 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                             Write(Model.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> artigo(s) encontrado(s)</p>\n        <div id=\"baseAjudaLista\" class=\"base-ajuda-lista\">\n");
#nullable restore
#line 30 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
             // Writes one card per article in the model's own order. The dropdown is sorted, but
             // the cards are not.
             foreach (var artigo in Model)
            {

#line default
#line hidden
#nullable disable
            // data-assunto holds the raw subject. The script compares it with the selected
            // category after both are normalized.
            WriteLiteral("                <article class=\"base-ajuda-artigo\" data-assunto=\"");
#nullable restore
#line 31 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                            Write(artigo.Assunto);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-pesquisa=\"");
#nullable restore
#line 31 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                                                  // data-pesquisa joins subject, title and content
                                                                                  // with spaces into the text that the script
                                                                                  // searches. A word typed by the user can therefore
                                                                                  // match any of the three fields.
                                                                                  Write($"{artigo.Assunto} {artigo.Titulo} {artigo.Conteudo}");

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n                    <span class=\"base-ajuda-assunto\">");
#nullable restore
#line 32 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                               Write(artigo.Assunto);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><h3>");
#nullable restore
#line 32 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                                   Write(artigo.Titulo);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h3><div class=\"base-ajuda-conteudo\">");
#nullable restore
#line 32 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                                                                                              // Content is written into a pre-wrap element, so the
                                                                                                                              // article's line breaks and spacing appear as
                                                                                                                              // stored.
                                                                                                                              Write(artigo.Conteudo);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
#nullable restore
#line 33 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                     // The update date is written only when the article has one. Articles without
                     // a date show no date line at all.
                     if (artigo.AtualizadoEmUtc.HasValue)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("<small class=\"base-ajuda-data\">Atualizado em ");
#nullable restore
#line 34 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                                       // Converts the stored UTC time to the server's local
                                                                       // time zone before formatting it as day/month/year.
                                                                       // Near midnight this can move the shown date by one
                                                                       // day.
                                                                       Write(artigo.AtualizadoEmUtc.Value.ToLocalTime().ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</small>");
#nullable restore
#line 34 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
                                                                                                                                          }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </article>\n");
#nullable restore
#line 36 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
            }

#line default
#line hidden
#nullable disable
            // The "no results" block starts hidden. The script shows it only when the filter
            // leaves zero visible cards.
            WriteLiteral("        </div>\n        <div id=\"baseAjudaVazio\" class=\"base-ajuda-vazio\" hidden>Nenhum artigo encontrado.</div>\n");
#nullable restore
#line 38 "N:\FenraVel\BIWeb 6 (nova)\src\Web\Views\Ajuda\BaseConhecimento.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The inline script filters on the client side. normalize decomposes text with NFD,
            // strips combining marks and lowercases it, so "Relatório" matches "relatorio". The
            // input is split on whitespace and empty pieces are dropped, so "Relatório  PDF" gives
            // the terms ["relatorio","pdf"]. A card is visible only if its normalized subject
            // equals the selected category (or no category is chosen) and every term occurs in its
            // search text. Each run recounts the visible cards, updates the total and toggles the
            // empty message.
            WriteLiteral(@"</div></div>

<script>
    (() => {
        const input=document.getElementById(""baseAjudaPesquisa""),select=document.getElementById(""baseAjudaAssunto""),total=document.getElementById(""baseAjudaTotal""),empty=document.getElementById(""baseAjudaVazio""),articles=Array.from(document.querySelectorAll("".base-ajuda-artigo""));
        if(!input||!select||!total)return;
        const normalize=value=>(value||"""").normalize(""NFD"").replace(/[\u0300-\u036f]/g,"""").toLowerCase();
        const filter=()=>{const terms=normalize(input.value).split(/\s+/).filter(Boolean),subject=normalize(select.value);let count=0;articles.forEach(article=>{const visible=(!subject||normalize(article.dataset.assunto)===subject)&&terms.every(term=>normalize(article.dataset.pesquisa).includes(term));article.hidden=!visible;if(visible)count++;});total.textContent=count;if(empty)empty.hidden=count!==0;};
        input.addEventListener(""input"",filter);select.addEventListener(""change"",filter);
    })();
</script>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Page services supplied by dependency injection when the page is activated. The default!
        /// initializers only silence nullable warnings until injection sets them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<System.Collections.Generic.IReadOnlyCollection<TelleNo.Architecture.Web.Controllers.BaseConhecimentoAjudaArtigo>> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// One shared, immutable value attribute reused by the "Todas" option on every render.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #nullable restore
    }
}
#pragma warning restore 1591
