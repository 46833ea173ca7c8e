#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#line 1 "/Views/_ViewImports.cshtml"
using BIWebIA;

#line default
    using global::BIWebIA.util;

    #line default
    internal sealed partial class Views_DicionarioBI_DicionarioBI : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Takes the state by ref so the struct is read in place rather than copied; only labels
        /// and campoAtual are read, nothing is written back.
        /// </summary>
        private static string ObterLabel(String key, ref ahw estado)
        {
            // Falls back to the key itself when there is no label map, no entry for the current
            // field, or no entry for this key, so callers always get printable text and never a
            // missing-key exception.
            if (estado.labels != null && estado.labels.ContainsKey(estado.campoAtual))
            {
                if (estado.labels[estado.campoAtual].ContainsKey(key))
                {
                    // Labels are per field: the outer map is keyed by the current field, the inner
                    // one by the standard text.
                    return estado.labels[estado.campoAtual][key];
                }
            }

            return key;
        }

        #pragma warning disable 1998
        /// <summary>
        /// Each option writes a fixed literal; none of them goes through ObterLabel, so custom
        /// labels do not apply here.
        /// </summary>
        async System.Threading.Tasks.Task OpcaoDecimais0()
        {
            // Option values are the bare digit written as text, 0, 2, 3 or 4; there is no option
            // for 1.
            WriteLiteral(@"0");
        }

        async System.Threading.Tasks.Task OpcaoDecimais2()
        {
            WriteLiteral(@"2");
        }

        async System.Threading.Tasks.Task OpcaoDecimais3()
        {
            WriteLiteral(@"3");
        }

        async System.Threading.Tasks.Task OpcaoDecimais4()
        {
            WriteLiteral(@"4");
        }

        async System.Threading.Tasks.Task OpcaoOriginal()
        {
            WriteLiteral("Original");
        }

        async System.Threading.Tasks.Task OpcaoMonetario()
        {
            WriteLiteral("Monetário");
        }

        async System.Threading.Tasks.Task OpcaoMonetario3Decimais()
        {
            WriteLiteral("Monetário 3 decimais");
        }

        async System.Threading.Tasks.Task OpcaoVariacaoAbsoluta()
        {
            WriteLiteral("Variação Absoluta");
        }

        async System.Threading.Tasks.Task OpcaoVariacaoPercentual()
        {
            WriteLiteral("Variação Percentual");
        }

        async System.Threading.Tasks.Task OpcaoAcumulado()
        {
            WriteLiteral("Acumulado");
        }

        async System.Threading.Tasks.Task OpcaoPercentualColunaTotal()
        {
            WriteLiteral("Percentual da Coluna s/ Total");
        }

        async System.Threading.Tasks.Task OpcaoPercentualLinhaTotal()
        {
            WriteLiteral("Percentual da Linha s/ Total");
        }

        async System.Threading.Tasks.Task OpcaoPercentualColunaTotalGeral()
        {
            WriteLiteral("Percentual da Coluna s/ Total Geral");
        }

        async System.Threading.Tasks.Task OpcaoPercentualLinhaTotalGeral()
        {
            WriteLiteral("Percentual da Linha s/ Total Geral");
        }

        async System.Threading.Tasks.Task OpcaoPercentualTotalGeral()
        {
            WriteLiteral("Percentual do Total Geral");
        }

        async System.Threading.Tasks.Task OpcaoPercentualPrimeiraLinha()
        {
            WriteLiteral("% s/ Primeira Linha");
        }

        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
