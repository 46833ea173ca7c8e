/*
 * Renders the BI dictionary page as three HTML tables built from DataTables the controller leaves
 * in ViewBag: dictionary fields, calculated fields and conditional formatting rules. ExecuteAsync
 * walks each table's rows. For the dictionary and calculated fields it calls EscreverFormatacao,
 * and for the calculated fields' variation list it calls EscreverOpcao directly; EscreverOpcao
 * writes one option, marks the saved value selected, and has a small Opcao method write the fixed
 * option text. Options in the dictionary multi-select are labelled through ObterLabel, which reads
 * an EstadoLabels value, so ExecuteAsync must set campoAtual before writing a row's options. When
 * a table is missing from ViewBag, its HTML table keeps only the header row.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_DicionarioBI_DicionarioBI), @"mvc.1.0.view", @"/Views/DicionarioBI/DicionarioBI.cshtml")]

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

    #line default
    internal sealed partial class Views_DicionarioBI_DicionarioBI : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>State ObterLabel reads: the label maps per field and the field being written.</summary>
        private struct EstadoLabels
        {
            /// <summary>
            /// The outer key is a field name, and the inner map turns an option value into its
            /// display label. This is null when ViewBag.LabelsVariacoes is absent or of another
            /// type.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, string>> labels;
            /// <summary>
            /// Set once per dictionary row so that ObterLabel picks that field's label map.
            /// </summary>
            public string campoAtual;
        }

        /// <summary>
        /// Returns the key itself unless there is a map, it has an entry for the current field, and
        /// that entry holds the key. With campoAtual "vendas" and labels {"vendas": {"p1":
        /// "Part"}}, key "p1" gives "Part" and key "p2" gives "p2". The state is read from the
        /// caller's variable through ref.
        /// </summary>
        private static string ObterLabel(String key, ref EstadoLabels estado)
        {
            // The null test comes first, so a page without label maps never indexes into labels.
            if (estado.labels != null && estado.labels.ContainsKey(estado.campoAtual))
            {
                if (estado.labels[estado.campoAtual].ContainsKey(key))
                {
                    return estado.labels[estado.campoAtual][key];
                }
            }

            // The fallback shows the raw option value as its own label.
            return key;
        }

        #pragma warning disable 1998
        /// <summary>
        /// The BI dictionary screen: the dictionary fields with their format and the variations
        /// each one shows (labelled per field through ObterLabel), the calculated fields and the
        /// conditional formatting rules, from the tables the controller puts in ViewBag.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // One state value serves the whole page. The `as` cast turns a wrong or missing
            // ViewBag entry into null labels rather than an exception.
            var estado = new EstadoLabels { labels = ViewBag.LabelsVariacoes as global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, string>> };
            WriteLiteral("<h1 id=\"Labelm\">");
            Write(ViewBag.LabelmText);
            WriteLiteral("</h1>\r\n<input type=\"hidden\" id=\"ctx\"");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            // The value is passed as a non-literal attribute value, so the page's encoder handles
            // it.
            WriteAttributeValue("", 0, ViewBag.ctx, 0, 0, false);
            EndWriteAttribute();
            WriteLiteral(" />\r\n<table id=\"dicionario\">\r\n<tr><th>Campo</th><th>Nome</th><th>Formatação</th><th>Variações</th></tr>\r\n");
            // The type pattern skips the rows entirely when TableDatadic is missing or is not a
            // DataTable.
            if (ViewBag.TableDatadic is global::System.Data.DataTable dic)
            {
                // The same option list is used for every dictionary row. When it is missing, each
                // row gets an empty select.
                var bases = ViewBag.cpercentuaisBase as global::System.Collections.Generic.IEnumerable<SelectListItem> ?? global::System.Linq.Enumerable.Empty<SelectListItem>();
                foreach (global::System.Data.DataRow row in dic.Rows)
                {
                    // This must run before the option loop below, because ObterLabel reads
                    // campoAtual for this row.
                    estado.campoAtual = Convert.ToString(row["campo"]);
                    WriteLiteral("<tr><td>");
                    Write(estado.campoAtual);
                    WriteLiteral("</td><td>");
                    Write(Convert.ToString(row["amigavel"]));
                    WriteLiteral("</td><td>");
                    await EscreverFormatacao(Convert.ToString(row["formatacao"]));
                    WriteLiteral("</td><td><select multiple class=\"cpercentuais\">");
                    // Saved choices may be separated by commas or semicolons, and empty pieces are
                    // dropped. For example, "a;b,,c" gives a, b and c. Pieces are not trimmed, so
                    // "a, b" yields " b", which will not match an option value "b". A DBNull cell
                    // converts to an empty string and selects nothing.
                    var escolhidos = Convert.ToString(row["cpercentuais"]).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in bases)
                    {
                        WriteLiteral("<option");
                        BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
                        WriteAttributeValue("", 0, item.Value, 0, 0, false);
                        EndWriteAttribute();
                        // Array.IndexOf uses string equality here, so the match is exact and
                        // case-sensitive.
                        if (Array.IndexOf(escolhidos, item.Value) >= 0) WriteLiteral(" selected");
                        WriteLiteral(">");
                        // The "none" option keeps its own list text, while every other option goes
                        // through the per-field labels.
                        Write(item.Value == "none" ? item.Text : ObterLabel(item.Value, ref estado));
                        WriteLiteral("</option>");
                    }
                    WriteLiteral("</select></td></tr>\r\n");
                }
            }
            // Calculated fields add a formula column before the format picker.
            WriteLiteral("</table>\r\n<table id=\"calculados\">\r\n<tr><th>Campo</th><th>Nome</th><th>Fórmula</th><th>Formatação</th><th>Variações</th></tr>\r\n");
            if (ViewBag.TableDatac is global::System.Data.DataTable calc)
            {
                foreach (global::System.Data.DataRow row in calc.Rows)
                {
                    WriteLiteral("<tr><td>");
                    Write(Convert.ToString(row["campo"]));
                    WriteLiteral("</td><td>");
                    Write(Convert.ToString(row["amigavel"]));
                    WriteLiteral("</td><td>");
                    Write(Convert.ToString(row["formula"]));
                    WriteLiteral("</td><td>");
                    await EscreverFormatacao(Convert.ToString(row["formatacao"]));
                    // This is a single select whose first option is blank, so a saved value that
                    // matches no key leaves the blank option shown.
                    WriteLiteral("</td><td><select class=\"variacoes\"><option value=\"\"></option>");
                    // The saved variation is compared exactly against each fixed key that follows.
                    string variacoes = Convert.ToString(row["variacoes"]);
                    await EscreverOpcao("absoluteVariation", variacoes, OpcaoVariacaoAbsoluta);
                    await EscreverOpcao("percentVariation", variacoes, OpcaoVariacaoPercentual);
                    await EscreverOpcao("runningTotal", variacoes, OpcaoAcumulado);
                    await EscreverOpcao("percentOfColumnTotal", variacoes, OpcaoPercentualColunaTotal);
                    await EscreverOpcao("percentOfRowTotal", variacoes, OpcaoPercentualLinhaTotal);
                    await EscreverOpcao("percentOfColumnGrandTotal", variacoes, OpcaoPercentualColunaTotalGeral);
                    await EscreverOpcao("percentOfRowGrandTotal", variacoes, OpcaoPercentualLinhaTotalGeral);
                    await EscreverOpcao("percentOfGrandTotal", variacoes, OpcaoPercentualTotalGeral);
                    await EscreverOpcao("percentOfFirstRow", variacoes, OpcaoPercentualPrimeiraLinha);
                    WriteLiteral("</select></td></tr>\r\n");
                }
            }
            // Conditional formatting rules get one row per rule, with no pickers.
            WriteLiteral("</table>\r\n<table id=\"formatacaocondicional\">\r\n<tr><th>Campo</th><th>Condição</th><th>Valor 1</th><th>Valor 2</th><th>Fundo</th><th>Fonte</th></tr>\r\n");
            if (ViewBag.TableDataf is global::System.Data.DataTable regras)
            {
                foreach (global::System.Data.DataRow row in regras.Rows)
                {
                    WriteLiteral("<tr");
                    // The rule id goes into a data attribute rather than a visible cell.
                    BeginWriteAttribute("data-ruleid", " data-ruleid=\"", 0, "\"", 0, 1);
                    WriteAttributeValue("", 0, Convert.ToString(row["ruleid"]), 0, 0, false);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    // The cells follow this fixed column order. Each name must exist in the
                    // DataTable, or the indexer throws.
                    foreach (var coluna in new[] { "campo", "condicao", "valor1", "valor2", "backcolor", "forecolor" })
                    {
                        WriteLiteral("<td>");
                        // Write encodes the cell text as HTML, unlike WriteLiteral.
                        Write(Convert.ToString(row[coluna]));
                        WriteLiteral("</td>");
                    }
                    WriteLiteral("</tr>\r\n");
                }
            }
            WriteLiteral("</table>\r\n");
        }

        /// <summary>The format picker of a field, with its saved format selected.</summary>
        private async System.Threading.Tasks.Task EscreverFormatacao(string atual)
        {
            // A blank first option covers fields with no saved format.
            WriteLiteral("<select class=\"formatacao\"><option value=\"\"></option>");
            // The values "0" through "Monetário 3 decimais" are the keys stored in the formatacao
            // column. Comparison is ordinal, so "monetário" would not be selected.
            await EscreverOpcao("0", atual, OpcaoDecimais0);
            await EscreverOpcao("2", atual, OpcaoDecimais2);
            await EscreverOpcao("3", atual, OpcaoDecimais3);
            await EscreverOpcao("4", atual, OpcaoDecimais4);
            await EscreverOpcao("Original", atual, OpcaoOriginal);
            await EscreverOpcao("Monetário", atual, OpcaoMonetario);
            await EscreverOpcao("Monetário 3 decimais", atual, OpcaoMonetario3Decimais);
            WriteLiteral("</select>");
        }

        /// <summary>One option: its value, selected when it is the saved one, and its fixed text.</summary>
        private async System.Threading.Tasks.Task EscreverOpcao(string valor, string atual, Func<System.Threading.Tasks.Task> texto)
        {
            // Each option is written in this order: opening tag, value attribute, optional
            // selected flag, then the text from the delegate.
            WriteLiteral("<option");
            BeginWriteAttribute("value", " value=\"", 0, "\"", 0, 1);
            WriteAttributeValue("", 0, valor, 0, 0, false);
            EndWriteAttribute();
            // A null or differently cased saved value never matches, so nothing is marked
            // selected.
            if (string.Equals(valor, atual, StringComparison.Ordinal)) WriteLiteral(" selected");
            WriteLiteral(">");
            // The delegate writes straight to the page output between the tags, which is why it
            // must run after ">" is written.
            await texto();
            WriteLiteral("</option>");
        }

        /// <summary>
        /// Each Opcao method writes only its fixed text and awaits nothing. It exists so that
        /// EscreverOpcao can receive the option text as a delegate.
        /// </summary>
        async System.Threading.Tasks.Task OpcaoDecimais0()
        {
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

        /// <summary>
        /// These texts label the variation keys passed alongside them in ExecuteAsync. Their order
        /// here matches the order the options appear in each calculated row.
        /// </summary>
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

        /// <summary>
        /// This is the last variation option in each calculated field's select.
        /// </summary>
        async System.Threading.Tasks.Task OpcaoPercentualPrimeiraLinha()
        {
            WriteLiteral("% s/ Primeira Linha");
        }

        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
