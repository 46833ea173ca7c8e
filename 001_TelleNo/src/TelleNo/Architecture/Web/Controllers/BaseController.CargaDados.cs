/*
 * Loads a module's report query from a query.memo file under the intranet folder and fills its
 * placeholders from the session, the request context and the module's row in the aplicativos
 * table. It runs the query on the configured connection and returns the result as a DataTable.
 * Optional JSON sent by the caller can switch the module and store date and pick filters in the
 * context first. Columns that have an _<column>_dataopcoes.ini file get extra text columns derived
 * from their dates, such as year, month or quarter. In schema mode the method returns only the
 * column layout. Every file path is checked to stay inside the intranet folder.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {

        /// <summary>
        /// Returns null when the query file is missing or when no table comes back. A dic of "dic"
        /// (any case) asks for the schema only, and any non-blank dic also logs the outcome. A
        /// non-null camposNecessarios skips the key constraint and the synthetic id column, and
        /// leaves the derived date columns unfilled.
        /// </summary>
        public DataTable pega_dados(string userData, string dic = "", ISet<string> camposNecessarios = null)
        {
            // Both values start from the context; userData can replace modulo but never wempresa.
            string modulo = ContextManager.GetValue("modulo"); // da sessão
            string wempresa = ContextManager.GetValue("lempresa"); // da sessão
            // poê um dado Serialize recebido na chamada do grafico desktop para viabilizar os filtros dele por aqui
            if (userData != "")
            {
                // Only a non-empty userData is parsed, and its modulo overrides the one from the
                // context for the rest of the method.
                MyData dados = JsonConvert.DeserializeObject<MyData>(userData);
                modulo = dados.modulo;

                // The four filter texts go only to the ViewBag for the view; they are not used in
                // the query here.
                ViewBag.tfiltro = dados.tfiltro;
                ViewBag.tfiltro2 = dados.tfiltro2;
                ViewBag.tfiltro3 = dados.tfiltro3;
                ViewBag.tfiltro4 = dados.tfiltro4;

                // Dates and picks are written to the context before the query text is built below.
                ContextManager.SetValue("dt1", dados.dt1);
                ContextManager.SetValue("dt2", dados.dt2);
                ContextManager.SetValue("pick1", dados.pick1);
                ContextManager.SetValue("pick2", dados.pick2);


            }

            DataTable dt = null;
            // With modulo "Vendas", nome becomes <root>/intranet/Vendas/query.memo.
            string pastaIntranet = mpath("") + "/intranet/";
            // A modulo containing ".." could resolve outside the intranet folder, so the check
            // below rejects it and the method falls through to return null.
            string nome = pastaIntranet + modulo + "/query.memo";

            // verificar se tabela local query existe
            // pega query.memo, ou seja a Query1.resultset 

            if (CaminhoDentroDaPasta(pastaIntranet, nome) && System.IO.File.Exists(nome))
            {

                System.IO.StreamReader objReader;
                objReader = new System.IO.StreamReader(nome); // query.memo

                string sx2 = "";

                // Each line is prefixed with a space, so lines end up joined by single spaces and
                // sx2 starts with one leading space.
                while (objReader.Peek() != -1)
                {

                    sx2 = sx2 + " " + objReader.ReadLine();
                }

                objReader.Close();
                // Line breaks and character 160 (non-breaking space) become ordinary spaces so the
                // query stays one line.
                sx2 = sx2.Replace('\n', ' ').Replace('\r', ' ').Replace((char)160, ' ');

                // With start 1 and count -1, Strings.Replace removes every paragraph tag and every
                // literal two-character "/n" text.
                sx2 = Strings.Replace(sx2, "<p>", "", 1, -1);
                sx2 = Strings.Replace(sx2, "</p>", "", 1, -1);
                sx2 = Strings.Replace(sx2, "/n", "", 1, -1);

                // The #login# and #lempresa# tokens are filled from the session before the
                // configured filters are added.
                sx2 = sx2.Replace("#login#", Session("login"));
                sx2 = sx2.Replace("#lempresa#", Session("lempresa"));

                string conexao;
                // This connection runs the report query; the lookup below goes to a separate
                // sqlite connection.
                conexao = pega_conexao(); // BIWeb / biWeb.db

                // Reads the module's settings row for this company; single quotes in both values
                // are doubled so they stay inside the SQL literals.
                DataTable fff = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + (modulo ?? "").Replace("'", "''") + "' and empresa='" + (wempresa ?? "").Replace("'", "''") + "'", fconexaoap(), "sqlite"); // apps

                // Each setting comes from the first matching row; with no row, every setting is an
                // empty string.
                string scampos = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["btsql"], "") : ""; // biRelatorio ( tabela no BIWeb, Dados, FormularioDin )
                string sfiltro = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["bfiltro"], "") : ""; // "  true"
                // This value is written to the context even when empty, so a value left by an
                // earlier module is overwritten.
                var sparametrosdireto = (fff != null && fff.Rows.Count > 0 && fff.Columns.Contains("parametrosdireto")) ? snull(fff.Rows[0]["parametrosdireto"], "") : ""; // parametro adicional para dashboard
                ContextManager.SetValue("parametrosdireto", sparametrosdireto);

                string swher = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["wher"], "") : ""; // " "
                string swher2 = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["wher2"], "") : "";
                string sw3 = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["wher3"], "") : "";
                string tipoc = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["tipoconexao"], "") : ""; // "mysql", "oracle", TelleNo4
                string chave = (fff != null && fff.Rows.Count > 0) ? snull(fff.Rows[0]["chave"], "") : ""; // "chave do OLAP"

                // pega do BIWeb.INI formato de data
                string sdata = readap("formato", modulo, "");
                // Only the exact text "true" in bfiltro appends a where clause to the memo query
                // at this point.
                if (sfiltro == "true")
                { // "true"
                    sx2 = sx2 + " where " + repc(sfiltro, "", "", "", "", "");
                }
                // The same chave value is later used as the primary-key column name.
                ViewBag.id = chave;

                // repq receives the module's date format from readap; repc then runs with
                // all-empty arguments.
                sx2 = repc(repq(sx2, sdata), "", "", "", "", "");

                string swhere = "";
                string swhere2 = "";
                string swhere3 = "";
                // A non-empty wher in the context takes priority. Otherwise the app row's wher is
                // used unless it is blank or whitespace only, in which case swhere stays "".
                if (string.IsNullOrEmpty(ContextManager.GetValue("wher")))
                {
                    if (!(string.IsNullOrEmpty(Strings.Trim(swher))))
                    {
                        swhere = swher;
                    }
                }
                else
                {
                    swhere = ContextManager.GetValue("wher");
                }

                // Text without commas, the empty string included, splits into one element and
                // replaces #wher# unchanged.
                string[] ssplitof = Strings.Split(swhere, ",");
                if ((ssplitof.Length == 1))
                {
                    sx2 = sx2.Replace("#wher#", swhere);
                }
                else
                {
                    // Several values are trimmed and joined with ',' in between, so "A, B ,C"
                    // becomes A','B','C. That reads as a quoted list only where the query text
                    // already wraps #wher# in single quotes. An empty first item adds no
                    // separator.
                    string sww = "";

                    for (int i = 0, loopTo = Information.UBound(ssplitof, 1); i <= loopTo; i++)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(sww)))
                        {
                            sww += "','";
                        }

                        sww = sww + Strings.Trim(ssplitof[i]);
                    }

                    sx2 = sx2.Replace("#wher#", sww);

                }


                // Same precedence and joining rules as #wher#, applied to #wher2#.
                if (string.IsNullOrEmpty(ContextManager.GetValue("wher2")))
                {
                    if (!(string.IsNullOrEmpty(Strings.Trim(swher2))))
                    {
                        swhere2 = swher2;
                    }
                }
                else
                {
                    swhere2 = ContextManager.GetValue("wher2");
                }

                string[] ssplitof2 = Strings.Split(swhere2, ",");
                if ((ssplitof2.Length == 1))
                {
                    sx2 = sx2.Replace("#wher2#", swhere2);
                }
                else
                {
                    string swwd = "";

                    for (int i = 0, loopTo1 = Information.UBound(ssplitof2, 1); i <= loopTo1; i++)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(swwd)))
                        {
                            swwd += "','";
                        }

                        swwd = swwd + Strings.Trim(ssplitof2[i]);
                    }

                    sx2 = sx2.Replace("#wher2#", swwd);

                }


                // Same precedence and joining rules as #wher#, applied to #wher3#.
                if (string.IsNullOrEmpty(ContextManager.GetValue("wher3")))
                {
                    if (!(string.IsNullOrEmpty(Strings.Trim(sw3))))
                    {
                        swhere3 = sw3;
                    }
                }
                else
                {
                    swhere3 = ContextManager.GetValue("wher3");
                }


                string[] ssplitof3 = Strings.Split(swhere3, ",");
                if ((ssplitof3.Length == 1))
                {
                    sx2 = sx2.Replace("#wher3#", swhere3);
                }
                else
                {
                    string swwf = "";

                    for (int i = 0, loopTo2 = Information.UBound(ssplitof3, 1); i <= loopTo2; i++)
                    {
                        if (!string.IsNullOrEmpty(Strings.Trim(swwf)))
                        {
                            swwf += "','";
                        }

                        swwf = swwf + Strings.Trim(ssplitof3[i]);
                    }

                    sx2 = sx2.Replace("#wher3#", swwf);

                }


                // acha_tipoc converts the app row's connection type into the value
                // ExecutaSQLDataTable receives.
                tipoc = acha_tipoc(tipoc);

                ViewBag.btsql = scampos;

                // Query original no canal ( biMysql.resultset ) ( intranet/Dados/Query1.resultset )
                // nome = query ORIGINAL
                if (scampos != "" && sfiltro != "")
                {
                    // When both btsql and bfiltro are set, the memo query and all its placeholder
                    // work are discarded in favour of a plain select on the btsql table.
                    sx2 = "Select * from " + scampos; // "Select * from biRelatorio"
                    // This test always holds here, since the enclosing condition already required
                    // a non-empty sfiltro.
                    if (sfiltro != "")
                    { // true
                        sx2 = sx2 + " where " + repc(sfiltro, "", "", "", "", "");
                    }
                }

                // Logs the final query text before it runs.
                grava_log("Query antes BI:", sx2);

                // Abre conexao - sx2 = "Select * from biRelatorio where..."
                grava_log("Conexao efetiva BI", SanitizarConexaoParaLog(conexao), $"tipo={tipoc}; empresa={wempresa}; modulo={modulo}; login={(ContextManager.GetValue("login") ?? Session("login") ?? "")}");

                ViewBag.edata = "";
                // Only the exact word dic (any case) switches to schema mode; other non-blank
                // values still load rows.
                bool schemaOnly = string.Equals(dic, "dic", StringComparison.OrdinalIgnoreCase);
                var sw = Stopwatch.StartNew();
                var errosQuery = new StringBuilder();
                // Errors from this call and from the retries below all collect in errosQuery,
                // which the dictionary log reports.
                dt = ExecutaSQLDataTable(sx2, conexao, tipoc, schemaOnly: schemaOnly, erros: errosQuery);
                // If a schema-only read gives no columns, the full query is tried instead.
                if (schemaOnly && (dt == null || dt.Columns.Count == 0))
                {
                    dt = ExecutaSQLDataTable(sx2, conexao, tipoc, schemaOnly: false, erros: errosQuery);
                }
                // If a full read gives no columns, a schema-only read is tried so an empty result
                // still carries its columns.
                if (!schemaOnly && (dt == null || dt.Columns.Count == 0))
                {
                    var errosSchema = new StringBuilder();
                    var dtSchema = ExecutaSQLDataTable(sx2, conexao, tipoc, schemaOnly: true, erros: errosSchema);
                    if (dtSchema != null && dtSchema.Columns.Count > 0)
                    {
                        // Clone copies the columns without rows, so the caller gets a zero-row
                        // table with the right layout.
                        dt = dtSchema.Clone();
                        grava_log("Consulta BI sem linhas - schema preservado", $"colunas={dt.Columns.Count}", $"tipo={tipoc}; empresa={wempresa}; modulo={modulo}");
                    }
                    else
                    {
                        if (errosSchema.Length > 0)
                        {
                            // Schema errors are added to the query errors so the dictionary log
                            // below shows both.
                            errosQuery.Append(" / schema vazio: ").Append(errosSchema);
                        }
                        grava_log("Consulta BI sem linhas e sem schema", errosSchema.ToString(), $"tipo={tipoc}; empresa={wempresa}; modulo={modulo}; conexao={SanitizarConexaoParaLog(conexao)}", 1);
                    }
                }
                // Any non-blank dic logs either the collected errors or the row and column counts.
                if (!string.IsNullOrWhiteSpace(dic))
                {
                    if (errosQuery.Length > 0)
                    {
                        grava_log("Erro consulta Dicionario", errosQuery.ToString(), $"modulo={modulo}; empresa={wempresa}; tipo={tipoc}", 1);
                    }
                    else
                    {
                        grava_log("Consulta Dicionario executada", $"linhas={dt?.Rows.Count ?? 0}; colunas={dt?.Columns.Count ?? 0}", $"modulo={modulo}; empresa={wempresa}; tipo={tipoc}; recarregar={dic}", 1);
                    }
                }

                // The elapsed time covers the query and every retry above.
                grava_log("PERF pega_dados banco+DataTable.Load", sw.Elapsed.ToString(), $"schemaOnly={schemaOnly}; linhas={dt?.Rows.Count ?? 0}; colunas={dt?.Columns.Count ?? 0}");

                if (dt != null)
                {
                    var swPos = Stopwatch.StartNew();
                    bool selecionouCampos = camposNecessarios != null;
                    if (!selecionouCampos && !schemaOnly && dt.PrimaryKey == null)
                    {
                        // The third argument true marks the unique constraint on the chave column
                        // as the table's primary key.
                        dt.Constraints.Add("key", dt.Columns[chave], true);
                    }

                    // A synthetic id column numbered 1 to n is added when the query has none, and
                    // the context records "not". In schema mode the column is added but no rows
                    // are numbered.
                    if (!selecionouCampos && !dt.Columns.Contains("id"))
                    {
                        ContextManager.SetValue("id", "not");
                        dt.Columns.Add("id", typeof(int));
                        for (int i = 0; !schemaOnly && i < dt.Rows.Count; i++)
                        {
                            dt.Rows[i]["id"] = i + 1;
                        }

                    }
                    // Holds one entry per column that has an options file: the column name as
                    // Value and its option names, each followed by ';', as Text.
                    var listData = new List<SelectListItem>(); // inicializa a lista

                    foreach (DataColumn column in dt.Columns)
                    {
                        // ler os arquivos de dicionarios dos campos _campo_dataopcoes.ini

                        string arqindice;
                        // For a column named DataVenda in module Vendas, this is
                        // <root>/intranet/Vendas/_DataVenda_dataopcoes.ini.
                        arqindice = mpath("") + "/intranet/" + modulo + "/_" + Strings.Trim(column.ColumnName) + "_dataopcoes.ini";

                        if (CaminhoDentroDaPasta(pastaIntranet, arqindice) && System.IO.File.Exists(arqindice))
                        {
                            var opcoes = System.IO.File.ReadAllLines(arqindice);
                            string ja = "";
                            for (int i = 0, loopTo = opcoes.Length - 1; i <= loopTo; i++)
                            {
                                string linr = opcoes[i];
                                if (!string.IsNullOrEmpty(Strings.Trim(linr)))
                                {
                                    string[] sz2 = Strings.Split(linr, "|");
                                    string jnomeshow = "";
                                    // A line with three or more |-separated fields uses the third
                                    // as the option name; otherwise the first is used. So
                                    // "a|b|Ano" gives Ano and "Mês" gives Mês.
                                    if (Information.UBound(sz2, 1) >= 2)
                                    {
                                        jnomeshow = Strings.Trim(sz2[2]);
                                    }
                                    else
                                    {
                                        jnomeshow = Strings.Trim(sz2[0]); // resultado
                                    }

                                    // ja becomes, for example, "Ano;Mês;" with a trailing
                                    // semicolon. ViewBag.eedata gathers comma-separated names
                                    // across all columns.
                                    ja = ja + jnomeshow + ";";
                                    ViewBag.eedata = ViewBag.eedata + jnomeshow + ",";
                                }
                            }

                            // Inserting at Count appends, so entries keep the column order of the
                            // table.
                            listData.Insert(listData.Count(), new SelectListItem { Value = column.ColumnName, Text = ja });
                        }
                    }

                    // Schema mode adds each derived column as a string, runs ajusta_dicionario and
                    // returns a zero-row copy; no values are computed.
                    if (schemaOnly)
                    {
                        foreach (SelectListItem sle in listData)
                        {
                            string[] xz = sle.Text.Split(';');
                            foreach (string kl in xz)
                            {
                                // The trailing semicolon in Text yields an empty last item, which
                                // is skipped.
                                if (string.IsNullOrWhiteSpace(kl))
                                {
                                    continue;
                                }

                                // readdicamig and getlabeldata together give the derived column's
                                // name from the source column, the option and the company and
                                // module.
                                string arq = readdicamig(sle.Value, modulo); // _campo_dataopcoes.ini
                                string nomecol = getlabeldata(wempresa, modulo, sle.Value, kl, arq);
                                if (!dt.Columns.Contains(nomecol))
                                {
                                    dt.Columns.Add(nomecol, typeof(string));
                                }
                            }
                        }

                        ajusta_dicionario(dt);
                        DataTable schemaData = dt.Clone();
                        grava_log("PERF pega_dados schema final", swPos.Elapsed.ToString(), $"linhas=0; colunas={schemaData.Columns.Count}; camposData={listData.Count}");
                        return schemaData;
                    }

                    // Derived columns are filled only when at least one options file was found;
                    // cdata is the same table instance as dt.
                    if (listData.Count > 0)
                    {
                        var swAdapt = Stopwatch.StartNew();
                        ajusta_dicionario(dt);
                        grava_log("PERF pega_dados ajusta_dicionario", swAdapt.Elapsed.ToString(), $"linhas={dt.Rows.Count}; colunas={dt.Columns.Count}");
                        DataTable cdata = dt;
                        int cont = 0;
                        foreach (SelectListItem sle in listData)
                        {
                            try
                            {
                                string[] xz = sle.Text.Split(';');
                                for (int i = 0, loopTo3 = xz.Length - 1; i <= loopTo3; i++)
                                {
                                    if (xz[i] != "")
                                    {
                                        // This is the same naming step used in schema mode, so
                                        // both modes produce the same derived column names.
                                        string arq = readdicamig(sle.Value, modulo); // _campo_dataopcoes.ini => original + opção escolhiida
                                        string nomecol = getlabeldata(wempresa, modulo, sle.Value, xz[i], arq);
                                        string ppnomecol = nomecol;

                                        if (!cdata.Columns.Contains(ppnomecol))
                                        {
                                            cdata.Columns.Add(ppnomecol, typeof(string));
                                        }

                                        // The derived column is registered before any values are
                                        // written and is marked filled only after its loop ends.
                                        RegistrarCampoDataVirtual(cdata, ppnomecol, sle.Value, xz[i]);

                                        // selecionouCampos equals camposNecessarios != null, so
                                        // this condition holds only when no field set was given.
                                        // With a field set, the column is created and registered
                                        // but its cells stay empty.
                                        if (!selecionouCampos && (camposNecessarios == null || camposNecessarios.Contains(ppnomecol)))
                                        {
                                            int op = 0;
                                            int numeroLinhasPreenchidas = 0;
                                            // The cache is keyed by the source cell value and is
                                            // rebuilt for each derived column, so a repeated date
                                            // is converted only once per column.
                                            var cacheValoresData = new Dictionary<object, string>();

                                            foreach (DataRow row in cdata.Rows)
                                            {
                                                numeroLinhasPreenchidas++;
                                                // Logs progress every 100000 rows; with 250000 rows
                                                // that gives two entries for each derived column.
                                                if (numeroLinhasPreenchidas % 100000 == 0)
                                                {
                                                    grava_log("PERF cdatas progresso", numeroLinhasPreenchidas.ToString(), $"campo={ppnomecol}; origem={sle.Value}; total={cdata.Rows.Count}; tempo={swPos.Elapsed}");
                                                }

                                                try
                                                {
                                                    // Null source cells leave the derived cell empty and
                                                    // are not cached.
                                                    if (row.IsNull(sle.Value))
                                                    {
                                                        continue;
                                                    }

                                                    var valorOriginal = row[sle.Value];
                                                    if (cacheValoresData.TryGetValue(valorOriginal, out var valorTransformado))
                                                    {
                                                        row[ppnomecol] = valorTransformado;
                                                        continue;
                                                    }

                                                    // op records the stage for the error log: 0 before
                                                    // any parse, 1 while parsing, 2 while formatting.
                                                    op = 1;
                                                    DateTime valorData;
                                                    // Values already typed as DateTime are used as they
                                                    // are; anything else is parsed from its text in the
                                                    // current culture.
                                                    if (valorOriginal is DateTime valorDateTime)
                                                    {
                                                        valorData = valorDateTime;
                                                    }
                                                    else if (valorOriginal == null || !DateTime.TryParse(valorOriginal.ToString(), out valorData))
                                                    {
                                                        // An unparseable value is logged and skipped; it is
                                                        // not cached, so a repeat of it is parsed and logged
                                                        // again.
                                                        grava_log("Data invalida:", valorOriginal != null ? valorOriginal.ToString() : null);
                                                        continue;
                                                    }

                                                    op = 2;
                                                    cont++;
                                                    // Options are matched after lowercasing and
                                                    // trimming. An unknown option writes nothing, and
                                                    // the cache then holds the cell's current text.
                                                    string opcaoData = Strings.LCase(xz[i]).Trim();
                                                    switch (opcaoData)
                                                    {
                                                        // dicionario de campos aplicativo
                                                        case "ano":
                                                            row[ppnomecol] = valorData.Year.ToString().Trim();
                                                            break;
                                                        case "mês":
                                                            // Month 3 gives "03-março"; the month name always
                                                            // comes from pt-BR here.
                                                            row[ppnomecol] = valorData.Month.ToString("00") + "-" + valorData.ToString("MMMM", new CultureInfo("pt-BR"));
                                                            break;
                                                        case "dia":
                                                            row[ppnomecol] = valorData.Day.ToString().Trim();
                                                            break;
                                                        case "data":
                                                            // The slashes follow the current culture's date
                                                            // separator, because the format uses "/" without an
                                                            // invariant culture.
                                                            row[ppnomecol] = valorData.ToString("dd/MM/yyyy");
                                                            break;
                                                        case "hora":
                                                            // HH gives the hour on a 24-hour clock, 00 to 23.
                                                            row[ppnomecol] = valorData.ToString("HH");
                                                            break;
                                                        case "semestre":
                                                            // Month 7 gives (6 / 6) + 1 = 2; months 1 to 6 give
                                                            // 1.
                                                            int intsemestre = ((valorData.Month - 1) / 6) + 1;
                                                            row[ppnomecol] = intsemestre.ToString().Trim();
                                                            break;
                                                        case "bimestre":
                                                            // Month 7 gives (6 / 2) + 1 = 4, so the range is 1
                                                            // to 6.
                                                            int bimestre = ((valorData.Month - 1) / 2) + 1;
                                                            row[ppnomecol] = bimestre.ToString().Trim();
                                                            break;
                                                        case "dia da semana":
                                                            // dddd gives the weekday name in the current
                                                            // culture, unlike the month, which uses pt-BR.
                                                            row[ppnomecol] = valorData.ToString("dddd");
                                                            break;
                                                        case "trimestre":
                                                            // Month 7 gives (6 / 3) + 1 = 3, a quarter from 1 to
                                                            // 4, despite the variable's name.
                                                            int quadri = ((valorData.Month - 1) / 3) + 1;
                                                            row[ppnomecol] = quadri.ToString().Trim();
                                                            break;
                                                        case "ano/mês":
                                                            // Month 3 gives <year>/03-<month name>, with the
                                                            // name taken from the current culture.
                                                            row[ppnomecol] = valorData.ToString("yyyy") + "/" + valorData.Month.ToString("00") + "-" + valorData.ToString("MMMM").ToString().Trim();
                                                            break;
                                                        case "quadrimestre":
                                                            // Month 7 gives (6 / 4) + 1 = 2, so the range is 1
                                                            // to 3.
                                                            int quadrimestre = ((valorData.Month - 1) / 4) + 1;
                                                            row[ppnomecol] = quadrimestre.ToString().Trim();
                                                            break;
                                                    }
                                                    // The cell's text is cached, so every later row with
                                                    // the same source value gets exactly this string.
                                                    cacheValoresData[valorOriginal] = row[ppnomecol]?.ToString() ?? string.Empty;

                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failing row is logged with its stage, and the
                                                    // loop moves on to the next row.
                                                    grava_log("Erro Data: ", op.ToString(), ex.ToString());
                                                }
                                            }
                                            // The column is marked filled even if some rows failed
                                            // or were skipped.
                                            MarcarCampoDataVirtualPreenchido(cdata, ppnomecol);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                // se der erro no parse da data - sem problema - provavelmente já transformado anteriormente fixando Ano/Mes/Dia
                            }
                        }

                        // The timing covers key setup, the options files and every derived column.
                        grava_log("PERF pega_dados pos-processamento", swPos.Elapsed.ToString(), $"camposData={listData.Count}; linhas={cdata.Rows.Count}; colunas={cdata.Columns.Count}");
                        return cdata; // fim da nova logica Antes era dt
                    }

                    // Without any options file, the table only passes through ajusta_dicionario.
                    ajusta_dicionario(dt);

                    grava_log("PERF pega_dados pos-processamento", swPos.Elapsed.ToString(), $"camposData=0; linhas={dt.Rows.Count}; colunas={dt.Columns.Count}");
                    return dt; // fim da nova logica
                }

                // A null table from the query returns null, just as a missing query file does.
                return null;

            }

            return null;
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets a trailing separator, so a sibling such
        /// as intranetX does not match intranet. An empty folder means the current directory. The
        /// comparison ignores case, and any path error returns false.
        /// </summary>
        private static bool CaminhoDentroDaPasta(string pasta, string caminho)
        {
            try
            {
                string pastaCompleta = System.IO.Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta);
                if (!pastaCompleta.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    pastaCompleta += System.IO.Path.DirectorySeparatorChar;
                }
                string caminhoCompleto = System.IO.Path.GetFullPath(caminho);
                return caminhoCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }

}
