/*
 * Formats and fixed texts used by the page, reached through the page reference in pagina, which
 * must be set before any method runs. The two currency methods read ViewBag.culture through the
 * page and turn it into a two-decimal currency format. The Opcao methods each write one fixed
 * label straight into the page's output, so they only make sense when awaited between the option
 * tags that ExecuteAsync writes. None of them awaits anything, so each finishes synchronously.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Cors;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.TagHelpers;
    using System;
    using System.Dynamic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Loader;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;

    internal sealed partial class Views_Default_Default : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        private sealed partial class FormatosETextos
        {
            /// <summary>The page the formats read ViewBag from and the literals are written to.</summary>
            internal Views_Default_Default pagina;

            /// <summary>
            /// Sets a currency format with two decimals; the currency comes from the page's
            /// culture, so with the default "pt-BR" an amount shows as BRL, and with "en-US" as
            /// USD.
            /// </summary>
            internal void FormatoMoedaPrimeiroWidget(global::DevExtreme.AspNet.Mvc.Builders.FormatBuilder f)
            {
#nullable restore
#line (28,3)-(28,20) 15 "/Views/Default/Default.cshtml"
         f.Type(global::DevExtreme.AspNet.Mvc.Format.Currency).Currency(pagina.GetCurrencyFromCulture(pagina.ViewBag.culture)).Precision(2);

#line default
#line hidden
            
            #nullable disable
            }

            /// <summary>
            /// Same currency format as FormatoMoedaPrimeiroWidget but for a second widget; change both together to keep
            /// amounts consistent.
            /// </summary>
            internal void FormatoMoedaSegundoWidget(global::DevExtreme.AspNet.Mvc.Builders.FormatBuilder f)
            {
#nullable restore
#line (248,8)-(248,27) 83 "/Views/Default/Default.cshtml"
             f.Type(global::DevExtreme.AspNet.Mvc.Format.Currency).Currency(pagina.GetCurrencyFromCulture(pagina.ViewBag.culture)).Precision(2);

#line default
#line hidden
            
            #nullable disable
            }


            /// <summary>
            /// Label of the first, empty-valued option, which stands for no export chosen.
            /// </summary>
            internal async global::System.Threading.Tasks.Task OpcaoSelecione()
            {
                pagina.WriteLiteral("Selecione...");
            }

            /// <summary>
            /// Each remaining method writes the visible text of one export option; the value the
            /// client reads sits in the surrounding option tag, not here.
            /// </summary>
            internal async global::System.Threading.Tasks.Task OpcaoExcel()
            {
                pagina.WriteLiteral("Excel");
            }

            internal async global::System.Threading.Tasks.Task OpcaoCsv()
            {
                pagina.WriteLiteral("CSV");
            }

            internal async global::System.Threading.Tasks.Task OpcaoHtml()
            {
                pagina.WriteLiteral("HTML");
            }

            internal async global::System.Threading.Tasks.Task OpcaoPdf()
            {
                pagina.WriteLiteral("PDF");
            }

            internal async global::System.Threading.Tasks.Task OpcaoImagem()
            {
                pagina.WriteLiteral("Imagem");
            }

            internal async global::System.Threading.Tasks.Task OpcaoEnviarPorEmail()
            {
                pagina.WriteLiteral("Enviar por e-mail");
            }

        }
    }
}
#pragma warning restore 1591
