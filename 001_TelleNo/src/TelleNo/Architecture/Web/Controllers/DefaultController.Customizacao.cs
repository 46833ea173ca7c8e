/*
 * Evaluates cell-formatting conditions and loads a pivot-report field layout for the current
 * company, module and scenario. customize walks '*'-separated condition entries, each
 * '|'-separated, against one numeric value and returns either an empty string, "**", or a
 * "cel"/"lin" style name and size. custom_load reads the saved report JSON from config.ini, merges
 * in the field catalogues held in the context as vfields and vfieldsc, places fields into row,
 * column, data or filter areas from the scenario row, and returns the result as compact JSON. The
 * JSON is shaped in a set order: merge, ForceCollapse, de-duplication by FieldKey, then optional
 * alphabetical sort. CarregarTooltipsCampos builds a lookup of field tooltips from the dictionary
 * database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController: BaseController
    {

        /// <summary>
        /// Returns a result for the first condition entry that matches Value and has a bound in
        /// field 2 or 3. It returns "" when no entry applies, "**" when the entry has no style in
        /// field 10, and "**cel&lt;name&gt;|cel&lt;size&gt;" or "**lin&lt;name&gt;|lin&lt;size&gt;"
        /// when a style applies. Any exception, including an entry with too few '|' fields, is
        /// returned as text starting with "erro customize: ".
        /// </summary>
        [HttpPost]

        public string customize( [FromBody] ICustomize custom)
        {
            //Conditions:
            //1. Igual
            //2. Diferente
            //3. Entre
            //4. Nao Entre
            //5. Menor
            //6. Maior
            //7. Menor ou igual
            //8. Maior ou igual
            var cond = custom.cond;
            var ColumnValueType = custom.ColumnValueType;
            var RowValueType = custom.RowValueType;
            var Value = custom.Value;

            // The loop starts at index 1, so any text before the first '*' is never evaluated. For
            // "x*a|1|5*b|6|9", only "a|1|5" and "b|6|9" are tested, in that order.
            string[] cons = cond.Split('*');
            try
            {
                // The upper bound is taken once. Entries are tested in order, and the first one
                // that matches and has a bound returns from the method.
                for (int i = 1, i_to = cons.Length - 1; i <= i_to; i++)// para cada condição
                {
                    //02|1|1|3||||1|0|0| 02 index fato, 1 diferente, 1 valor, 3 dados
                    string[] vcond = cons[i].Split('|');

                    // pode ter mais de uma cond, average = true indica média 
                    var average = "";
                    // UBound returns the last index, so 11 or more means at least 12 fields and
                    // field 11 exists. Shorter entries leave average empty, and azero stays 0.
                    if (Information.UBound(vcond, 1) >= 11)
                    {
                        average = vcond[11];
                    }
                    int azero = 0;
                    // azero selects the "lin" output prefix instead of "cel" further down. Only
                    // the exact lowercase text "true" turns it on.
                    if (average == "true")
                    {
                        azero = 1;
                    }
                    // When Value is not numeric, every entry is skipped and the method ends with
                    // "".
                    if ( Information.IsNumeric(Value))
                    {
                        bool bret = false;
                        // Field 1 may hold either the Portuguese operator word or its digit,
                        // matched after trimming and lowercasing. An operator that matches no case
                        // leaves bret false, and the entry is ignored.
                        switch (Strings.LCase(Strings.Trim(vcond[1])) ?? "")
                        {
                            case "igual":
                            case "1":
                                {
                                    // Each case first checks with IsNumeric that its bound text is
                                    // numeric, so the later parse only runs on text that passed
                                    // that check.
                                    if ((Information.IsNumeric(vcond[2]) && Value == Conversion.Val(vcond[2])))
                                        bret = true;

                                    break;
                                }

                            case "diferente":
                            case "2":
                                {
                                    if ((Information.IsNumeric(vcond[2]) && Value != double.Parse(vcond[2])))
                                       bret = true;

                                    break;
                                }

                            case "entre":
                            case "3":
                                {
                                    // Both bounds are inclusive. With field 2 = "10" and field 3 =
                                    // "20", Values of 10, 15 and 20 match, and 9 or 21 do not.
                                    if ((Information.IsNumeric(vcond[2]) & Information.IsNumeric(vcond[3])) && (Value >= double.Parse(vcond[2]) & Value <= double.Parse(vcond[3])))
                                       bret = true;
                                    break;
                                }

                            case "nao entre":
                            case "4":
                                {
                                    // Matches strictly outside the range. With bounds 10 and 20,
                                    // Value 10 does not match and 9.5 does. Field 2 is read with
                                    // Conversion.Val, and field 3 with double.Parse.
                                    if ((Information.IsNumeric(vcond[2]) & Information.IsNumeric(vcond[3])) && (Value < Conversion.Val(vcond[2]) | Value > double.Parse(vcond[3])))
                                        bret = true;
                                    break;
                                }

                            case "menor":
                            case "5":
                                {
                                    // The single-bound comparisons in this case and the next three
                                    // use only field 2. Field 3 may be empty, but it must still
                                    // exist.
                                    if ((Information.IsNumeric(vcond[2])) && (Value < double.Parse(vcond[2])))
                                      bret = true;
                                    break;
                                }

                            case "maior":
                            case "6":
                                {
                                    if ((Information.IsNumeric(vcond[2])) && (Value > double.Parse(vcond[2])))
                                        bret = true;
                                    break;
                                }

                            case "menor ou igual":
                            case "7":
                                {
                                    if ((Information.IsNumeric(vcond[2])) && (Value <= double.Parse(vcond[2])))
                                        bret = true;
                                    break;
                                }

                            case "maior ou igual":
                            case "8":
                                {
                                    if ((Information.IsNumeric(vcond[2])) && (Value >= double.Parse(vcond[2])))
                                        bret = true;
                                    break;
                                }
                        }

                        // fim do condições dos botões
                        if (bret && ( (!string.IsNullOrEmpty(Strings.Trim(vcond[2]))) | (!string.IsNullOrEmpty(Strings.Trim(vcond[3])))))
                        {
                            // ignora valores e considera  soma apenas 1|0|0, linha, coluna, dados  
                            //02|1|1|3||||1|0|0| 02 index fato, 1 diferente, 1 valor, 3 dados
                            bool btot=false;
                            // Empty flag fields 5 to 8 become "false", so they can be compared
                            // with "true" below. An entry with fewer than 11 fields throws here or
                            // at field 10, and the catch turns that into the error text.
                            if (String.IsNullOrEmpty( Strings.Trim (vcond [7])))
                                vcond[7] = "false";               

                            if (String.IsNullOrEmpty(Strings.Trim(vcond[8])))
                                vcond[8] = "false";
                            if (String.IsNullOrEmpty(Strings.Trim(vcond[6])))
                                vcond[6] = "false";
                            if (String.IsNullOrEmpty(Strings.Trim(vcond[5])))   
                                 vcond[5] = "false";
                            
                            // Field 8 allows the style on cells whose column or row value type is
                            // "T".
                            if (vcond[8] == "true")
                            {
                                // The azero and non-azero branches run the same test, so the
                                // average flag does not change btot here. The same holds for the
                                // GT and D checks below.
                                if (azero == 0)
                                {
                                    if (ColumnValueType == "T" || RowValueType == "T")
                                        btot = true;
                                }
                               else if (ColumnValueType == "T" || RowValueType  == "T")
                                    btot = true;
                            }
                            
                             // Field 7 allows the style on "GT" cells, and field 5 allows it on
                             // "D" cells. Any one enabled flag that matches is enough to set btot.
                             if (vcond[7] == "true")
                            {
                                if (azero == 0)
                                {
                                    if (ColumnValueType == "GT" || RowValueType == "GT")
                                        btot = true;
                                }
                               else if (ColumnValueType == "GT" || RowValueType == "GT")
                                    btot = true;
                            }

                            if (vcond[5] == "true")
                            {
                                if (azero == 0)
                                {
                                    if (ColumnValueType == "D" || RowValueType == "D")
                                        btot = true;
                                }
                                 else if (ColumnValueType == "D" || RowValueType == "D")
                                    btot = true;
                            }

                            // "**" is the result for a matching entry with no style text in field
                            // 10. It is returned even when btot is false.
                            string ret = "**";
                            if (!string.IsNullOrEmpty(Strings.Trim(vcond[10]))) 
                            {

                                // When a style is given but no flag applies to this cell's type,
                                // the method moves on to the next condition entry instead of
                                // returning.
                                if (!btot)
                                    continue;

                                string customName = "";
                                int size = 0;

                                string inputString;
                                inputString = vcond[10]; // Name=Verde1,Size=255,FullSize

                                if (string.IsNullOrEmpty(Strings.Trim (inputString ))) 
                                    continue;

                                // InStr is 1-based and returns 0 when nothing is found, so a
                                // missing "Name=" gives startPos 5. For
                                // "Name=Verde1,Size=255,FullSize", "Name=" is at 1, startPos is 6,
                                // and the next comma is at 12.
                                int startPos = Strings.InStr(inputString, "Name=", CompareMethod.Binary) + 5; // Encontra a posição inicial de "Name="
                                int endPos = Strings.InStr(startPos + 1, inputString, ",", CompareMethod.Binary);  // Encontra a vírgula que marca o fim de "Name="

                                if (endPos > 0)
                                {
                                    // Mid(input, 6, 12 - 6) gives "Verde1". When no comma follows,
                                    // customName stays empty.
                                    customName = Strings.Mid(inputString, startPos, endPos - startPos); // Extrai o nome
                                }

                                // In the same example, "Size=" is at 13, so startPos is 18 and the
                                // next comma is at 21. Mid(input, 18, 3) then gives "255".
                                startPos = Strings.InStr(inputString, "Size=", CompareMethod.Binary) + 5; // Encontra a posição inicial de "Size="
                                endPos = Strings.InStr(startPos + 1, inputString, ",", CompareMethod.Binary);  // Encontra a vírgula que marca o fim de "Size="

                                if (endPos > 0)
                                {
                                    // The size text is parsed as a double and rounded, so "12.6"
                                    // would give 13 (subject to the current culture's decimal
                                    // separator). Text that is not a number throws, and the catch
                                    // handles it.
                                    size = (int)Math.Round(double.Parse(Strings.Mid(inputString, startPos, endPos - startPos))); // Extrai o tamanho
                                }

                                // A missing or zero size skips this entry, and evaluation goes on
                                // with the next condition.
                                if (size <= 0)
                                    continue;

                                // With the example input, the result is "**celVerde1|cel255", or
                                // "**linVerde1|lin255" when field 11 was "true".
                                if (azero == 0)
                                {
                                    ret = ret + "cel" + customName + "|cel" + size.ToString ();
                                    return ret;
                                }
                                else
                                {
                                    ret = ret + "lin" + customName + "|lin" + size.ToString();
                                    return ret;
                                }
                            }
                            return ret;
                        }
                    }
                }
                // Reached when every entry failed to match, lacked bounds, or was skipped by
                // continue.
                return "";
            }
            catch (Exception ex)
            {
                return  "erro customize: " + ex.Message;
            }
        }

/// <summary>
/// Returns the non-blank tooltips stored for a module and company, keyed by field name. On failure
/// it logs the error and returns whatever was collected before the exception, which may be empty.
/// </summary>
private Dictionary<string, string> CarregarTooltipsCampos(string modulo, string lempresa)
{
    // Keys compare case-insensitively, so "Valor" and "VALOR" are the same entry.
    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    try
    {
        // Single quotes are doubled because both values are concatenated into the SQL text. A null
        // module or company becomes an empty string.
        string strModulo = (modulo ?? "").Replace("'", "''");
        string strEmpresa = (lempresa ?? "").Replace("'", "''");

        DataTable dt = ExecutaSQLDataTable(
            "SELECT campo, tooltip FROM dicionario " +
            "WHERE modulo='" + strModulo + "' AND empresa='" + strEmpresa + "' " +
            "AND tooltip IS NOT NULL AND TRIM(tooltip) <> ''",
            fconexaodic(), "sqlite", "", "", 0, null, "", false);

        if (dt == null) return map;

        foreach (DataRow row in dt.Rows)
        {
            string campo = snull(row["campo"], "").Trim();
            string tooltip = snull(row["tooltip"], "").Trim();

            // Rows with blank campo or tooltip are dropped. When two rows share a field name,
            // ignoring case, the later row wins.
            if (!string.IsNullOrWhiteSpace(campo) && !string.IsNullOrWhiteSpace(tooltip))
                map[campo] = tooltip;
        }
    }
    catch (Exception ex)
    {
        grava_log("CarregarTooltipsCampos", ex.Message, "", 0);
    }

    return map;
}

        /// <summary>
        /// Builds the report field layout for the current user and scenario and returns it as
        /// compact JSON in message. When there are no field catalogues, or when an exception
        /// occurs, it returns isSuccess with a null message instead. kpar records how far execution
        /// got, and it is written to the error log.
        /// </summary>
        [HttpPost]
        public ActionResult custom_load([FromBody] ICustom Salvar)

        {
            int kpar = 0;
            var swTotal = Stopwatch.StartNew();
            try
            {
                var login = ContextManager.GetValue("login") ?? string.Empty;
                var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                var modulo = ContextManager.GetValue("modulo") ?? string.Empty;
                var cenario = ContextManager.GetValue("cenario") ?? string.Empty;
                var publico = ContextManager.GetValue("publico") ?? string.Empty;
                var criador = login;
                kpar = 1;
                // For a public report, the layout owner comes from the request body instead of the
                // logged-in user.
                if (publico=="true")
                    criador = Salvar.criador;

                var linha = "";
                var coluna = "";
                var area = "";

                var criador_cenario = "";

                string sqlEmpresa = lempresa.Replace("'", "''");
                string sqlModulo = modulo.Replace("'", "''");
                string sqlCenario = cenario.Replace("'", "''");

                // Only the first scenario row is read. Its linha, coluna and area values are
                // comma-separated lists that drive area placement below. When no row is found,
                // they stay empty.
                DataTable dx = ExecutaSQLDataTable("Select * from cenarios where empresa='" + sqlEmpresa + "' and modulo='" + sqlModulo + "' and cenario='" + sqlCenario + "'", fconexaocen(), "sqlite", "", "", 0, null, "", false);

                if (dx != null)
                {
                    if (dx.Rows.Count > 0)
                    {
                        linha = snull(dx.Rows[0]["linha"], "");
                        coluna = snull(dx.Rows[0]["coluna"], "");
                        area = snull(dx.Rows[0]["area"], "");
                        criador_cenario = snull(dx.Rows[0]["criador"], "");
                    }
                }

                DataTable da = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + sqlModulo + "' and empresa='" + sqlEmpresa + "'", fconexaoap(), "sqlite", "", "", 0, null, "", false);

                // Both application flags default to false when the aplicativos row is missing.
                bool fixarexp = (da != null && da.Rows.Count > 0) ? sbool(da.Rows[0]["fixarexp"].ToString()) : false;
                bool ordenar = (da != null && da.Rows.Count > 0) ? sbool(da.Rows[0]["ordenar"].ToString()) : false;
                kpar = 2;
                string owner = criador;

                // On the "padrao" scenario, the saved state is read for the scenario's creator, or
                // for the login if no creator is recorded. This makes users share the default
                // scenario's layout.
                if (cenario == "padrao" && owner!= criador_cenario)
                {
                    if ( criador_cenario != "")
                        owner = criador_cenario;
                    else
                         owner = login;
                }         

                // 1️⃣ Estado persistido (LOCAL, não global)
                string state = cread("config.ini", lempresa + "_" + owner + "_" + modulo + "_" + cenario + "_state", "", 0);
                JObject report;

                // The state is stored under the key company_owner_module_scenario_state. An empty
                // value or JSON that cannot be parsed both start from an empty report.
                if (string.IsNullOrWhiteSpace(state))
                {
                    report = new JObject();
                }
                else
                {
                    kpar = 3;
                    try { report = JObject.Parse(state); }
                    catch { report = new JObject(); }
                    kpar = 4;
                }

                // Guarantees that fields and _knownFields are arrays, so the code below can cast
                // and enumerate them without null checks.
                if (report["fields"] == null || report["fields"].Type != JTokenType.Array)
                    report["fields"] = new JArray();

                var fields = report["fields"] as JArray;

                if (report["_knownFields"] == null || report["_knownFields"].Type != JTokenType.Array)
                    report["_knownFields"] = new JArray();

                var knownFields = report["_knownFields"] as JArray;

                // _knownFields holds every field id already offered to this layout. A catalogue
                // field is only added when it is not known, so a field the user removed from
                // fields stays removed.
                bool IsKnownField(string id) => knownFields.Any(k => k.ToString() == id);

                void AddKnownField(string id)
                {
                    if (!IsKnownField(id))
                        knownFields.Add(id);
                }

                // 🔥 BOOTSTRAP: se vier vazio, marca tudo do payload como "known" (catálogo inicial)
                if (!knownFields.Any())
                {
                    // On first use, the known list is seeded from the saved fields, using the id
                    // NomeDoCampo gives for each.
                    foreach (var f0 in fields.OfType<JObject>())
                    {
                        string id0 = NomeDoCampo(f0);
                        AddKnownField(id0);
                    }
                }

                kpar = 5;
                bool istem = false;
                bool alterouFields = false;

                // The field catalogue (vfields) is put in the context when the Default screen opens.
                // Without it pega_dados only refreshes the dictionary, and the load has no fields.
                if (string.IsNullOrEmpty(ContextManager.GetValue("vfields")))
                {
                    // The lookup time and the resulting catalogue length are logged with the
                    // "PERF" prefix.
                    var swCampos = Stopwatch.StartNew();
                    pega_dados("", "dic", null);
                    grava_log("PERF custom_load obter campos", swCampos.Elapsed.ToString(), $"vfieldsLength={ContextManager.GetValue("vfields")?.Length ?? 0}", 0);
                }

                if (!string.IsNullOrEmpty(ContextManager.GetValue("vfields")))
                {
                    // Catalogue entries are separated by "||", and within each entry the parts are
                    // separated by "**". Only the first part, trimmed, is used as the field id.
                    string[] vf = ContextManager.GetValue("vfields").Split("||");

                    kpar = 6;
                    // Empty list items are dropped, so a trailing comma in the scenario lists does
                    // no harm.
                    string[] vfl = linha.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    string[] vfc = coluna.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    string[] vfa = area.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    kpar = 7;

                    for (int i = 0; i < vf.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vf[i]))
                        {
                            istem = true;

                            string[] vvf = vf[i].Split("**");

                            string dataField = vvf.Length == 0 ? "" : vvf[0].Trim();

                            if (!string.IsNullOrWhiteSpace(dataField))
                            {
                                JObject oldField = BuscarCampo(fields, dataField);

                                // The lists are checked in the order row, column, data, so a later
                                // match overrides an earlier one. A field in both linha and area
                                // ends up as "data", and a field in none of them stays "filter".
                                string areaCampo = "filter";

                                if (vfl.Length != 0 )
                                {
                                    for (int z = 0; z < vfl.Length; z++)
                                    {
                                        string f = vfl[z];
                                        if (!string.IsNullOrWhiteSpace(f))
                                        {
                                            // Scenario entries are "field;extra". Only the part
                                            // before ';' is compared, after normalising with NormalizarNomeCampo.
                                            string df = f.Split(";")[0];
                                            if (NormalizarNomeCampo(df) == NormalizarNomeCampo(dataField))
                                            {
                                               areaCampo = "row";
                                            }
                                        }
                                    }
                                }
                                if (vfc.Length != 0)
                                {
                                    for (int z = 0; z < vfc.Length; z++)
                                    {
                                        string f = vfc[z];
                                        if (!string.IsNullOrWhiteSpace(f))
                                        {
                                            string df = f.Split(";")[0];
                                            if (NormalizarNomeCampo(df)== NormalizarNomeCampo(dataField))
                                            {
                                                areaCampo = "column";
                                            }

                                        }
                                    }
                                }

                                if (vfa.Length != 0)
                                {
                                    for (int z = 0; z < vfa.Length; z++)
                                    {
                                        string f = vfa[z];
                                        if (!string.IsNullOrWhiteSpace(f))
                                        {
                                            string df = f.Split(";")[0];
                                            if (NormalizarNomeCampo(df) == NormalizarNomeCampo(dataField))
                                            {
                                                areaCampo = "data";
                                            }
                                        }
                                    }
                                }


                                // BuscarCampo decides whether the field already exists in the
                                // saved layout.
                                if (oldField == null)
                                {
                                    // A new field is created with the computed area and with
                                    // expanded set to fixarexp. It is marked known whether or not
                                    // it was added.
                                    if (!IsKnownField(dataField))
                                    {
                                        alterouFields = true;
                                        fields.Add(new JObject
                                        {
                                            ["name"] = dataField,
                                            ["dataField"] = dataField,
                                            ["area"] = areaCampo,
                                            ["visible"] = true,
                                            ["expanded"] = fixarexp
                                        });
                                    }
                                    AddKnownField(dataField);
                                }
                                else
                                {
                                    AddKnownField(dataField);

                                    // se o relatório já estava “preenchido”, ou se a área mudou, então força classificar
                                    bool temClassificacaoPadrao = !string.IsNullOrWhiteSpace(linha) || !string.IsNullOrWhiteSpace(coluna);

                                    // 🔥 SÓ marca explícito quando a propriedade estava AUSENTE (token null)
                                    if (oldField["area"] == null || oldField["area"].Type == JTokenType.Null)
                                    {
                                        // A saved field with no area, or a null one, takes the
                                        // computed area. An existing area is kept unless the
                                        // scenario defines rows or columns and the area differs,
                                        // which is handled next.
                                        alterouFields = true;
                                        oldField["area"] = areaCampo;
                                    }
                                    else if (temClassificacaoPadrao && oldField["area"].ToString() != areaCampo)
                                    {
                                        // relatório já classificado -> respeita a classificação
                                        alterouFields = true;
                                        // The scenario's row and column lists override what the
                                        // user saved. alterouFields is only reported in the final
                                        // performance log.
                                        oldField["area"] = areaCampo;
                                    }
                                }
                            }
                        }
                    }
                }


                // The second catalogue adds its unknown fields as include-type filters. It never
                // changes the area of fields already in the layout.
                if (!string.IsNullOrEmpty(ContextManager.GetValue("vfieldsc")))
                {
                    string[] vf = ContextManager.GetValue("vfieldsc").Split("||");
                    kpar = 8;

                    for (int i = 0; i < vf.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(vf[i]))
                        {
                            istem = true;

                            string[] vvf = vf[i].Split("**");

                            string dataField = vvf.Length == 0 ? "" : vvf[0].Trim();

                            if (!string.IsNullOrWhiteSpace(dataField))
                            {
                                // Scenario fields are looked up with BuscarCampoPorNome, while ordinary fields
                                // use BuscarCampo.
                                JObject oldField = BuscarCampoPorNome(fields, dataField);

                                // Lookup here uses BuscarCampoPorNome instead of BuscarCampo.
                                if (oldField == null)
                                {
                                    if (!IsKnownField(dataField))
                                    {
                                        alterouFields = true;
                                        fields.Add(new JObject
                                        {
                                            ["name"] = dataField,
                                            ["dataField"] = dataField,
                                            ["area"] = "filter",
                                            ["filterType"] = "include",
                                            ["visible"] = true,
                                            ["expanded"] = fixarexp
                                        });
                                    }

                                    AddKnownField(dataField);
                                }
                                else
                                {
                                    AddKnownField(dataField);
                                }
                            }
                        }
                    }
                }

            // No non-blank entry in either catalogue means nothing to show, so the loaded state is
            // not returned.
            if (!istem)
            {
                return Ok(new { isSuccess = true, message = (object)null });
            }
            kpar = 10;
            // Runs before de-duplication, so every row and column object, and any object anywhere
            // with a boolean expanded key, gets expanded equal to fixarexp.
            ForceCollapse(report, fixarexp);

            // Saved fields that share a GetFieldIdentityKey collapse into one. Groups whose key is
            // blank or a bare prefix are dropped with all their members. For each group, the first
            // member with a non-blank area is kept, otherwise the first member.
            report["fields"] = new JArray(
           report["fields"]
               .Children<JObject>()
               .GroupBy(f => GetFieldIdentityKey(f))
               .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Key != "NAME:" && g.Key != "DATAFIELD:" && g.Key != "CAPTION:")
               .Select(g =>
               {
                   // se algum item do grupo tem area real, usa ele
                   var preferred =
                       g.FirstOrDefault(x => x["area"] != null && x["area"].Type != JTokenType.Null && !string.IsNullOrWhiteSpace(x["area"]?.ToString()));

                   return (preferred ?? g.First());
               })
               .ToList()
           );

            // 🔥 SINCRONIZA o array real do report com o array limpado
            fields = (JArray)report["fields"]; // IMPORTANTÍSSIMO
             // A new array replaced report["fields"], so fields was re-pointed just above. Without
             // that, the known-field update and the logged count would use the old, detached
             // array.
             foreach (var f0 in fields.OfType<JObject>())
         {
             AddKnownField(NomeDoCampo(f0));
         }

            // The sort uses the server's current culture, so accented and mixed-case names are
            // ordered by that culture's rules rather than by ordinal value.
            CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            var comparer = culture.CompareInfo;

            //1. Crie uma cópia dos campos ordenados alfabeticamente
            if (!ordenar)
                {
                    // The alphabetical sort by dataField only happens when ordenar is false. When
                    // it is true, the saved order is kept. A missing dataField sorts as "".
                    List<JObject> allFields = report["fields"].Children<JObject>().OrderBy(f => f["dataField"]?.ToString() ?? "", Comparer<string>.Create((x, y) => comparer.Compare(x, y))).ToList();

                    //2. Substitua os campos no relatório atual por essa cópia ordenada
                    report["fields"] = new JArray(allFields);
            }
            kpar = 9;

            // Formatting.None produces compact JSON. Its UTF-8 byte size is logged together with
            // the field count and the total time.
            string cteste = ((JToken)report).ToString(Formatting.None);
            grava_log($"PERF custom_load total", swTotal.Elapsed.ToString(), $"fields={((Newtonsoft.Json.Linq.JContainer)fields).Count}; bytes={Encoding.UTF8.GetByteCount(cteste)}; alterouFields={alterouFields}", 0);
            return Ok(new { message = cteste });
                }
                catch (Exception ex)
            {
                // The error is logged with the last kpar position and the elapsed time, and
                // control then falls through to the null-message response.
                grava_log("Erro custom_load", ex.Message, $"posic={kpar}; tempo={swTotal.Elapsed}", 0);
            }
            return Ok(new { isSuccess = true, message = (object)null });
        }

        /// <summary>
        /// Builds the grouping key for de-duplication from name, else dataField, else caption, each
        /// normalised by FieldKey. For example, name "Região " gives "NAME:REGIAO". A name made
        /// only of punctuation gives "NAME:", which custom_load discards.
        /// </summary>
        private string GetFieldIdentityKey(JObject f)
        {
            string name = f["name"]?.ToString()?.Trim() ?? "";
            string df = f["dataField"]?.ToString()?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(name))
                return "NAME:" + FieldKey(name);

            if (!string.IsNullOrWhiteSpace(df))
                return "DATAFIELD:" + FieldKey(df);

            // With all three properties absent, this gives "CAPTION:", which is also filtered out.
            return "CAPTION:" + FieldKey(f["caption"]?.ToString() ?? "");
        }



        /// <summary>
        /// Produces an accent-free, uppercase key of letters and digits only. For example, "Preço
        /// Médio" and "preco_medio" both become "PRECOMEDIO". Blank input gives "".
        /// </summary>
        string FieldKey(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Non-breaking spaces are turned into ordinary spaces first, so Trim also removes them
            // from the ends.
            s = s.Replace('\u00A0', ' ');
            s = s.Trim();

            // FormD decomposition splits an accented letter into its base letter plus a combining
            // mark. The mark is then dropped as a NonSpacingMark, so "é" leaves "E".
            var normalized = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark) continue;
                // Spaces, underscores and punctuation are removed as well, so keys ignore
                // separators entirely.
                if (!char.IsLetterOrDigit(c)) continue;   // 🔥 remove TODOS os espaços invisíveis (inclui \u00A0)
                sb.Append(char.ToUpperInvariant(c));
            }

            return sb.ToString();
        }
        /// <summary>
        /// Walks the whole token tree depth-first, including the root report, and rewrites expanded
        /// flags to fixarexp.
        /// </summary>
        private void ForceCollapse(JToken token, bool fixarexp)
        {
            if (token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;

                // 🔥 REGRA NOVA (VALIDADA NO WriteReport):
                // row / column:
                //   - expandido SEMPRE = fixarexp
                //   - mesmo se o JSON venha sem a chave expanded
                // demais áreas:
                //   - só corrige se a chave EXISTIR

                string area = obj["area"]?.ToString() ?? "";

                // The area comparison ignores case, so "Row" and "COLUMN" also count.
                bool isRowOrColumn =
                    area.Equals("row", StringComparison.OrdinalIgnoreCase) ||
                    area.Equals("column", StringComparison.OrdinalIgnoreCase);

                if (isRowOrColumn)
                {
                    obj["expanded"] = fixarexp;
                }
                else
                {
                    // For any other object, expanded is only changed when the key already holds a
                    // boolean. Objects without it, or with a non-boolean value, are left
                    // unchanged.
                    if (obj.TryGetValue("expanded", out var expandedToken) &&
                        expandedToken.Type == JTokenType.Boolean)
                    {
                        obj["expanded"] = fixarexp;
                    }
                }

                // Recursion reaches nested objects and arrays under every property, not only the
                // field list.
                foreach (var property in obj.Properties())
                {
                    ForceCollapse(property.Value, fixarexp);
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (var item in token)
                {
                    ForceCollapse(item, fixarexp);
                }
            }
        }



        /// <summary>
        /// Reports whether any object in the tree has a boolean expanded that differs from
        /// fixarexp. It stops at the first one found, depth-first, and returns false for a tree
        /// without such flags.
        /// </summary>
        private bool HasExpandedDifferent(JToken token, bool fixarexp)
        {
            if (token.Type == JTokenType.Object)
            {
                JObject obj = (JObject)token;

                JToken expandedToken;
                // Non-boolean expanded values are ignored, matching the rule ForceCollapse uses
                // for objects outside rows and columns.
                if (obj.TryGetValue("expanded", out expandedToken) &&
                    expandedToken.Type == JTokenType.Boolean &&
                    expandedToken.Value<bool>() != fixarexp)
                {
                    return true;
                }

                foreach (var property in obj.Properties())
                {
                    if (HasExpandedDifferent(property.Value, fixarexp))
                        return true;
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (var item in token)
                {
                    if (HasExpandedDifferent(item, fixarexp))
                        return true;
                }
            }

            return false;
        }

    }
}
