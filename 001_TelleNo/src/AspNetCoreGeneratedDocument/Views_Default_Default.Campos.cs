/*
 * Turns the page's field specifications into DevExtreme pivot-grid data source fields by adding
 * builders to the collection passed to ConfigureFields. Each "**"-separated entry in
 * pagina.vfields is classed as text or numeric from its fifth part. Text fields keep their row,
 * column, data or filter area. Numeric fields are limited to data or filter, and may gain a hidden
 * auxiliary copy and a second copy with a summary display mode. The "||"-separated calculated
 * specs in pagina.fieldsc are then appended to the filter area. The ViewBag values edata,
 * monetario and fixarexp, together with pagina.labelsDatas, steer these choices.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using DevExtreme.AspNet.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal sealed partial class Views_Default_Default : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        private sealed partial class ConstrutorCampos
        {
            /// <summary>The page whose fields and ViewBag the field builder reads.</summary>
            internal Views_Default_Default pagina;

            /// <summary>
            /// Builds pivot-grid fields from vfields, where each entry is a "**"-separated spec:
            /// name, area code, width, caption, value kind, display mode and show-totals flag,
            /// followed by the calculated fields listed in pagina.fieldsc. Every field takes its
            /// AreaIndex from NextAreaIndex, so the order of the Add calls fixes the order within
            /// each area.
            /// </summary>
            internal void ConfigureFields(DevExtreme.AspNet.Mvc.Factories.CollectionFactory<DevExtreme.AspNet.Mvc.Builders.PivotGridDataSourceFieldBuilder<dynamic>> fields)
            {
                // Coleta os nomes dos campos calculados utilizados no edata extra
                HashSet<string> camposCalculadosUtilizados = new HashSet<string>((pagina.ViewBag.edata ?? "").ToString().Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                // Names taken from the calculated-field specs. A numeric vfields entry whose name
                // is in this set also gets a hidden "__calc_" copy further down.
                HashSet<string> camposCalculadosUtilizados2 = pagina.ExtrairCamposCalculadosUtilizados(pagina.fieldsc);
                // Records which names already received a hidden "__calc_" copy, compared
                // case-insensitively. A name repeated in vfields therefore produces at most one
                // auxiliary field.
                var camposCalculadosJaAdicionados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Entries are processed in array order. Since each Add draws the next index for
                // its area, reordering vfields changes where fields land.
                for (int i = 0; i < pagina.vfields.Length; i++)
                {
                    // Stays empty unless the field is marked below. It is passed as the
                    // "tipoVisual" option only for text fields; numeric fields always use "valor".
                    string f = "";
                    // Parts 0 to 4 are read without a length check, so an entry with fewer than
                    // five parts throws IndexOutOfRangeException. Parts 5 and 6 are optional and
                    // guarded by Length tests.
                    var campo = pagina.vfields[i].Split("**");

                    var nome = campo[0];
                    // An entry whose first part is empty adds no field at all.
                    if (nome != "")
                    {
                        // Key comparison here is ordinal and case-sensitive, unlike the edata set,
                        // which ignores case.
                        var naotemdata = pagina.labelsDatas.Any(labelsData => labelsData.Key == nome);
                        // A field is tagged "data" when edata lists it or when its name appears as
                        // a key in labelsDatas.
                        if (camposCalculadosUtilizados.Contains(nome) || naotemdata)
                        { 
                            f = "data";
                        }

                        // The third part is the width in pixels. An empty value becomes "100"
                        // later, and any other non-numeric text makes int.Parse throw
                        // FormatException, outside any try block.
                        string format = campo[2].Trim();
                        string tipovalor = "texto";
                        string tamTela = "0";//set as "0" depending on your default value
                        int precisao = 0;
                        int height = 0;
                        bool isMonetary = false; // variável para controlar se é monetário

                        // Monetary handling applies only while ViewBag.monetario is not true. When
                        // it is true, a "Monetário" kind without a number stays a text field.
                        if (campo[4].Contains("Monetário") && pagina.ViewBag.monetario != true)
                        {
                            isMonetary = true;
                            tamTela = "currency";
                            tipovalor = "numero";
                            precisao = 2;
                        }
                        // A numeric kind sets the number of decimals. For example, "3" gives the
                        // format "#,###,##0.000" with precision 3. A negative number makes the
                        // String constructor throw ArgumentOutOfRangeException.
                        if (int.TryParse(campo[4].Trim(), out height))
                        {
                            tamTela = "#,###,##0." + new String('0', int.Parse(campo[4]));
                            tipovalor = "numero";
                            precisao = height;
                        }
                        // "Original" makes the field numeric while keeping tamTela at "0" and
                        // precision at 0.
                        if (campo[4].Trim() == "Original")
                        {
                            tipovalor = "numero";
                        }

                        string fieldHeader = campo[3];
                        string itoShowTotals = campo.Length > 6 ? campo[6].Trim() : "";
                        // Area codes: "0" is Row, "1" is Column, "2" is Data, and anything else,
                        // including an empty string, is Filter.
                        PivotGridArea originalArea = PivotGridArea.Filter;
                        String areaargument = campo[1];
                        if (areaargument == "0")
                        {
                            originalArea = PivotGridArea.Row;
                        }
                        else if (areaargument == "1")
                        {
                            originalArea = PivotGridArea.Column;
                        }
                        else if (areaargument == "2")
                        {
                            originalArea = PivotGridArea.Data;
                        }
                        else
                        {
                            originalArea = PivotGridArea.Filter;
                        }
                        if (tipovalor == "texto")
                        {
                            if (format == "")
                            {
                                format = "100";
                            }
                            // Totals are shown by default. The seventh part turns them off when it
                            // is "S", "sim", "true" (any case) or "1"; every other value, or its
                            // absence, keeps them on.
                            bool mostrarTotais = true;

                            if (campo.Length > 6)
                            {
                                string itoShowTotalsValue = campo[6].Trim();
                                if (itoShowTotalsValue.Equals("S", StringComparison.OrdinalIgnoreCase) ||
                                    itoShowTotalsValue.Equals("sim", StringComparison.OrdinalIgnoreCase) ||
                                    itoShowTotalsValue.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                    itoShowTotalsValue == "1")
                                {
                                    mostrarTotais = false;
                                }
                            }
                            // Besides choosing its area, the field stores that area in lower case
                            // as the custom "originalArea" option. Expansion follows
                            // ViewBag.fixarexp.
                            fields.Add()
                                .ShowTotals(mostrarTotais)
                                .Visible(true)
                               .Option("tipoVisual", f) // Inclui o atributo estático
                               .Option("originalArea", originalArea.ToString().ToLower()) // Inclui a área original
                               .AllowSorting(true)
                               .AllowSortingBySummary(true)
                               .Caption(fieldHeader)
                               .Expanded(pagina.ViewBag.fixarexp)
                               .Width(int.Parse(format))
                               .Area(originalArea)
                               .AreaIndex(pagina.NextAreaIndex(originalArea))
                               .AllowFiltering(true)
                               .DataField(nome);
                        }

                        if (tipovalor == "numero")
                        {
                            // Numeric fields cannot sit in rows or columns. For example, a numeric
                            // spec with area code "0" ends up in Filter.
                            if (originalArea != PivotGridArea.Filter && originalArea != PivotGridArea.Data)
                            {
                                originalArea = PivotGridArea.Filter;
                            }
                            if (format == "")
                            {
                                format = "100";
                            }

                            // Adiciona campo numérico (somente Summary)
                            if (isMonetary)
                            {
                                // Monetary values use the built-in currency format with the
                                // precision set above, which is always 2 on this path.
                                fields.Add()
                                    .Caption(fieldHeader)
                                    .Option("tipoVisual", "valor")
                                    .Width(int.Parse(format))
                                    .DataField(campo[0])
                                    .DataType(PivotGridDataType.Number)
                                    .SummaryType(SummaryType.Sum)
                                    .Format(f => f
                                        .Type(FormatType.Currency)
                                        .Precision(precisao))
                                    .AreaIndex(pagina.NextAreaIndex(originalArea))
                                    .Area(originalArea);
                            }
                            else
                            {
                                // Other numeric values use the custom format string. For example,
                                // kind "2" gives "#,###,##0.00", and "Original" gives "0".
                                fields.Add()
                                    .Caption(fieldHeader)
                                    .Width(int.Parse(format))
                                    .Option("tipoVisual", "valor")
                                    .DataField(campo[0])
                                    .DataType(PivotGridDataType.Number)
                                    .SummaryType(SummaryType.Sum)
                                    .Format(tamTela)
                                    .AreaIndex(pagina.NextAreaIndex(originalArea))
                                    .Area(originalArea);
                            }
                            // HashSet.Add returns false for a name already seen, and the &&
                            // short-circuit then skips the add. This keeps the hidden copy unique
                            // per name.
                            if (camposCalculadosUtilizados2.Contains(campo[0]) && camposCalculadosJaAdicionados.Add(campo[0]))
                            {
                                // The auxiliary field always goes to the Data area, whatever
                                // originalArea is, and it consumes a Data area index. It stays
                                // invisible and carries the custom flags showValues=false and
                                // campoAuxiliarCalculado=true.
                                fields.Add()
                                .Name("__calc_" + campo[0]) // nome estático
                                .Caption("__calc_" + fieldHeader)
                                .DataField(campo[0])
                                .DataType(PivotGridDataType.Number)
                                .SummaryType(SummaryType.Sum)
                                .Visible(false)
                                .Option("showValues", false) // flag custom
                                .Option("campoAuxiliarCalculado", true) // flag custom
                                .Area(PivotGridArea.Data)
                                .AreaIndex(pagina.NextAreaIndex(PivotGridArea.Data));
                            }
                            // The sixth part asks for an extra copy of the same data field with a
                            // summary display mode. An empty value or "none" adds nothing.
                            if (campo.Length > 5)
                            {
                                string aparencia = campo[5].Trim();
                                if (aparencia != "" && aparencia != "none")
                                {
                                    // A value that matches no case leaves the initial
                                    // AbsoluteVariation in place, because the switch has no
                                    // default branch.
                                    PivotGridSummaryDisplayMode escolhido = PivotGridSummaryDisplayMode.AbsoluteVariation;
                                    switch (aparencia)
                                    {
                                        case "absoluteVariation": escolhido = PivotGridSummaryDisplayMode.AbsoluteVariation; break;
                                        case "percentVariation": escolhido = PivotGridSummaryDisplayMode.PercentVariation; break;
                                        case "percentOfColumnTotal": escolhido = PivotGridSummaryDisplayMode.PercentOfColumnTotal; break;
                                        case "percentOfRowTotal": escolhido = PivotGridSummaryDisplayMode.PercentOfRowTotal; break;
                                        case "percentOfColumnGrandTotal": escolhido = PivotGridSummaryDisplayMode.PercentOfColumnGrandTotal; break;
                                        case "percentOfRowGrandTotal": escolhido = PivotGridSummaryDisplayMode.PercentOfRowGrandTotal; break;
                                        case "percentOfGrandTotal": escolhido = PivotGridSummaryDisplayMode.PercentOfGrandTotal; break;
                                    }
                                    if (format == "")
                                    {
                                        format = "100";
                                    }

                                    // Every listed mode is a percentage, so only AbsoluteVariation
                                    // yields false.
                                    bool haPercentual = escolhido == PivotGridSummaryDisplayMode.PercentOfColumnGrandTotal ||
                                                        escolhido == PivotGridSummaryDisplayMode.PercentVariation ||
                                                        escolhido == PivotGridSummaryDisplayMode.PercentOfColumnTotal ||
                                                        escolhido == PivotGridSummaryDisplayMode.PercentOfRowTotal ||
                                                        escolhido == PivotGridSummaryDisplayMode.PercentOfRowGrandTotal ||
                                                        escolhido == PivotGridSummaryDisplayMode.PercentOfGrandTotal;
                                    if (haPercentual)
                                    {
                                        // Percentage modes ignore the value kind and format as a
                                        // percentage with two decimals.
                                        tamTela = "##0.00%";
                                        tipovalor = "numero";
                                    }
                                    else
                                    {
                                        if (campo[4].Contains("Monetário") && pagina.ViewBag.monetario != true)
                                        {
                                            tamTela = "currency";
                                            tipovalor = "numero";
                                        }
                                        else if (int.TryParse(campo[4].Trim(), out height))
                                        {
                                            tamTela = "#,###,##0." + new String('0', height);
                                            tipovalor = "numero";
                                        }
                                    }
                                    if (haPercentual)
                                    {
                                        // The name and caption use the enum member name. For
                                        // example, field "vendas" with caption "Vendas" and mode
                                        // percentOfRowTotal gives name "vendas_PercentOfRowTotal"
                                        // and caption "Vendas (PercentOfRowTotal)".
                                        fields.Add().Name($"{campo[0]}_{escolhido}") // nome estático
                                            .Caption($"{fieldHeader} ({escolhido})")
                                            .Width(int.Parse(format))
                                            .DataField(campo[0])
                                            .Option("tipoVisual", "valor") // Inclui o atributo estático
                                            .DataType(PivotGridDataType.Number)
                                            .SummaryDisplayMode(escolhido) // aplicado aqui
                                            .SummaryType(SummaryType.Sum)
                                            .Format(tamTela)
                                            .AreaIndex(pagina.NextAreaIndex(originalArea))
                                            .Area(originalArea);
                                    }
                                    else
                                    {
                                        // The absolute-variation copy is formatted as currency
                                        // with two decimals on every path, whatever the value kind
                                        // in the fifth part.
                                        var doc = fields.Add().Name($"{campo[0]}_{escolhido}") // nome estático
                                                    .Option("tipoVisual", "valor") // Inclui o atributo estático
                                            .Caption($"{fieldHeader} ({escolhido})")
                                            .Width(int.Parse(format))
                                            .DataField(campo[0])
                                            .DataType(PivotGridDataType.Number)
                                            .SummaryDisplayMode(escolhido) // aplicado aqui
                                            .SummaryType(SummaryType.Sum);

                                        doc.Format(f => f
                                                .Type(FormatType.Currency)
                                                .Precision(2))
                                            .AreaIndex(pagina.NextAreaIndex(originalArea))
                                            .Area(originalArea);

                                    }
                                }
                            }
                        }
                    }
                }
                // adiciona campos calculados
                if (pagina.fieldsc != null && pagina.fieldsc != "")
                {
                    // Each "||"-separated spec has four "**"-separated parts: name, caption,
                    // formula and format kind. Fewer than four parts throws
                    // IndexOutOfRangeException.
                    foreach (string fieldc in pagina.fieldsc.Split("||"))
                    {
                        string[] campo = fieldc.Split("**");

                        string nome = campo[0];
                        string campofield = campo[1];
                        string formula = campo[2];
                        // A spec with an empty formula is skipped.
                        if (formula != "")
                        {
                            // Without a recognised kind, values show two decimals as "####0.00".
                            // Both spellings "Monetário" and "Monetario" switch to currency.
                            string format = "####0." + new String('0', 2);//set as "0" depending on your default value
                            int height = 0;

                            if (campo[3].Contains("Monetário") || campo[3].Contains("Monetario"))
                            {
                                format = "currency";
                            }
                            if (int.TryParse(campo[3].Trim(), out height))
                            {
                                // A numeric kind overrides the decimals. For example, "4" gives
                                // "####0.0000".
                                format = "####0." + new String('0', int.Parse(campo[3]));
                            }

                            // This call and ExtrairPrimeiroCampoFormula run outside the try block,
                            // so their exceptions propagate. Only errors raised while configuring
                            // the builder are swallowed.
                            string calculed = pagina.BuildCalculateSummaryValue(formula);
                            // 🔹 Extrai o primeiro campo do SQL para usar como DataField
                            var primeiroCampo = pagina.ExtrairPrimeiroCampoFormula(formula);
                            // An exception during configuration is discarded and the loop moves on
                            // to the next spec. A builder already returned by Add stays in the
                            // collection.
                            try
                            {
                                if (format == "currency")
                                {
                                    // Calculated fields always go to the Filter area with width
                                    // 100, stay visible, and get their summary from the string
                                    // built from the formula.
                                    fields.Add()
                                       .Name(nome)
                                       .Caption(campofield)
                                       .Option("tipoVisual", "valor") // Inclui o atributo estático
                                       .Width(100)
                                       .Visible(true)
                                       .DataField(primeiroCampo)
                                       .SummaryType(SummaryType.Sum)
                                       .CalculateSummaryValue(calculed)
                                       .Format(f => f
                                        .Type(FormatType.Currency)
                                        .Precision(2))
                                       .DataType(PivotGridDataType.Number)
                                       .AreaIndex(pagina.NextAreaIndex(PivotGridArea.Filter))
                                       .Area(PivotGridArea.Filter);
                                }
                                else
                                {

                                    // Same configuration as the currency branch, except that it
                                    // uses the custom decimal format string.
                                    fields.Add()
                                       .Name(nome)
                                       .Caption(campofield)
                                       .Option("tipoVisual", "valor") // Inclui o atributo estático
                                       .Width(100)
                                       .Visible(true)
                                       .DataField(primeiroCampo)
                                       .SummaryType(SummaryType.Sum)
                                       .CalculateSummaryValue(calculed)
                                       .Format(format)
                                       .DataType(PivotGridDataType.Number)
                                       .AreaIndex(pagina.NextAreaIndex(PivotGridArea.Filter))
                                       .Area(PivotGridArea.Filter);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }
    }
}
#pragma warning restore 1591
