/*
 * Adds analysis components to a saved DevExpress dashboard and rebuilds offline extract files for
 * its SQL data sources. Both actions locate the dashboard XML from the session module and the
 * dashboard id, refuse paths outside that module's DashboardWeb folder, and set "atualizar" in
 * ContextManager before doing any work. addia either appends a grid or pivot item and saves the
 * XML back, or flips a per-company, per-module, per-dashboard switch stored in config.ini, and it
 * answers with a message and a "true" flag. UpdateExtractDataSource reads from modulos.ini the
 * names of the data sources to take offline, and for each matching SQL source it builds an extract
 * with CreateExtractDataSource and creates or refreshes its .dat file.
 */
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DashboardCommon;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Adds the component named by dados.tipo to the current dashboard, or toggles a feature
        /// switch, and returns msg and msgt wrapped in RespostaAdicionarIA; a component that is
        /// already present gets a RespostaJaAdicionado message instead.
        /// </summary>
        [HttpPost]
        public IActionResult addia([FromBody] Prop dados)
        {
            // Both strings stay empty on any path that assigns nothing, such as a rejected path or
            // a dashboard file that does not exist, so the client then receives two empty values.
            string msg = "";
            string msgt = "";
            // This value from the request is replaced a few lines below, so the file that is used
            // always comes from the session module and dashboardcurrentid.
            string mpathd = dados.pathd;
            string mpathb = mpath("");

            string dashboardcurrentid = dados.dashboardcurrentid;

            // Example: with module "vendas" and id "d1", the file is
            // <mpath>/intranet/vendas/DashboardWeb/d1.xml.
            string dashboardFolder = mpathb + "/intranet/" + Session("modulo") + "/DashboardWeb/";
            mpathd = dashboardFolder + dashboardcurrentid + ".xml";

            // If the combined path leaves the dashboard folder, for instance through ".." in the
            // id, the method returns the empty response before any file is read or written.
            if (!IsInsideFolder(dashboardFolder, mpathd))
            {
                return Json(new RespostaAdicionarIA<string, string>(msg, msgt));
            }

            DevExpress.DashboardCommon.Dashboard dashboard = new DevExpress.DashboardCommon.Dashboard();
            string tipo = dados.tipo;

            // Set on every call that passes the folder check, before the branch on tipo, whatever
            // that branch then does.
            ContextManager.SetValue("atualizar", "atualizar");
            if (tipo == "financeira") {
                // With no dashboard file nothing is created or saved, and the response keeps both
                // strings empty.
                if ((System.IO.File.Exists(mpathd)))
                {                    
                    
                    dashboard.LoadFromXml(mpathd);

                    // The check runs on ComponentName, so a second request for the same type is
                    // refused before any item is built.
                    if (dashboard.Items.Any(i => i.ComponentName == "AnaliseFinanceira") && tipo == "financeira")
                    {
                        return Json(new RespostaJaAdicionado<string>("Análise Financeira já adicionado!"));
                    }

                    GridDashboardItem gridItem = new GridDashboardItem
                    {
                        Name = "AnaliseFinanceira",                        
                        ComponentName = "AnaliseFinanceira",
                        ShowCaption = true
                    };

                    var i = 0;

                    // Only "ValorTitulo" or "ValorPago" would become summed measures; no entry in
                    // this list matches either name, so each of the seven names becomes a
                    // dimension column.
                    var Colunas = "Dias_Pagto,Dias_Vcto,Emissao_Dia,Emissao_Mes,Emissao_Ano,Origem,Valor";
                    foreach (var col in Colunas.Split(','))
                    {
                        var colTrim = col.Trim();
                        if (colTrim == "ValorTitulo" || colTrim == "ValorPago")
                        {
                            gridItem.Columns.Add(new GridMeasureColumn
                            {
                                Measure = new Measure(colTrim, SummaryType.Sum),
                                Name = colTrim
                            });
                        }
                        else
                        {
                            gridItem.Columns.Add(new GridDimensionColumn
                            {
                                Dimension = new Dimension(col),
                                Name = col
                            });
                        }
                        i++;
                    }

                    // The grid binds to the first data source in the dashboard; when there are
                    // none it is added without a data source.
                    if (dashboard.DataSources.Count > 0)
                    {
                        gridItem.DataSource = dashboard.DataSources[0];
                    }

                    dashboard.Items.Add(gridItem);
                    // A dashboard with no layout root gets a new horizontal group, so the new item
                    // always has a parent node; an existing root keeps its own orientation.
                    var layoutGroup = dashboard.LayoutRoot;
                    if (layoutGroup == null)
                    {
                        layoutGroup = new DevExpress.DashboardCommon.DashboardLayoutGroup();
                        layoutGroup.Orientation = DevExpress.DashboardCommon.DashboardLayoutGroupOrientation.Horizontal;
                        dashboard.LayoutRoot = layoutGroup;
                        
                    }
                    // The weight of 100 sets the item's share of space relative to the other nodes
                    // in the same group.
                    var item = new DevExpress.DashboardCommon.DashboardLayoutItem(gridItem, 100);
                    layoutGroup.ChildNodes.Add(item);



                    // The item takes effect only after the dashboard is written back to the same
                    // XML file it was loaded from.
                    dashboard.SaveToXml(mpathd);

                    msgt = "true";
                }
            }
            else if (tipo == "estoque")
            {
                if ((System.IO.File.Exists(mpathd)))
                {

                    dashboard.LoadFromXml(mpathd);

                    if (dashboard.Items.Any(i => i.ComponentName == "Estoque") && tipo == "estoque")
                    {
                        return Json(new RespostaJaAdicionado<string>("Estoque já adicionado!"));
                    }

                    GridDashboardItem gridItem = new GridDashboardItem
                    {
                        Name = "Estoque",                        
                        ComponentName = "Estoque",
                        ShowCaption = true
                    };

                    var i = 0;

                    string Colunas2 = "Codigo,Descricao,nrodias,custounitario,vlr_venda_item,estoqueatual,qtd_venda_item,qtd_compra_item,leadtime,data_ult_venda,Categoria";
                    foreach (var col in Colunas2.Split(','))
                    {
                        var colTrim = col.Trim();
                        // Column choice goes by position in the 11-name list: indexes 0 and 1
                        // (Codigo, Descricao) and indexes 9 and 10 (data_ult_venda, Categoria,
                        // since 11 - 2 = 9) become dimensions.
                        if (i == 0 || i == 1 || i >= (Colunas2.Split(',').Length) - 2)
                        {
                            gridItem.Columns.Add(new GridDimensionColumn
                            {
                                Dimension = new Dimension(col),
                                Name = col
                            });
                        }
                        else if (colTrim == "custounitario")
                        {
                            gridItem.Columns.Add(new GridMeasureColumn
                            {
                                Measure = new Measure(colTrim, SummaryType.Max),
                                Name = colTrim
                            });
                        }
                        else
                        {
                            gridItem.Columns.Add(new GridMeasureColumn
                            {
                                Measure = new Measure(colTrim, SummaryType.Sum),
                                Name = colTrim
                            });
                        }
                        i++;
                    }

                    if (dashboard.DataSources.Count > 0)
                    {
                        gridItem.DataSource = dashboard.DataSources[0];
                    }

                    dashboard.Items.Add(gridItem);
                    var layoutGroup = dashboard.LayoutRoot;
                    if (layoutGroup == null)
                    {
                        layoutGroup = new DevExpress.DashboardCommon.DashboardLayoutGroup();
                        layoutGroup.Orientation = DevExpress.DashboardCommon.DashboardLayoutGroupOrientation.Horizontal;
                        dashboard.LayoutRoot = layoutGroup;

                    }
                    var item = new DevExpress.DashboardCommon.DashboardLayoutItem(gridItem, 100);
                    layoutGroup.ChildNodes.Add(item);



                    dashboard.SaveToXml(mpathd);

                    msgt = "true";
                }
            }
            else if (tipo != "saude" & tipo != "recomendacao" & tipo != "anomalias" && tipo != "apresentacao")
            {
                // Nothing in this branch ever sets itemExists, so both blocks guarded by it always
                // run.
                bool itemExists = false;
                if ((System.IO.File.Exists(mpathd)))
                {
                    dashboard.LoadFromXml(mpathd);
                    var pivotItem = new PivotDashboardItem();

                    // The three name blocks below only set captions and component names;
                    // "tendencia" gets its name later, and it gets no ComponentName.
                    if (tipo == "performance")
                    {
                        pivotItem.Name = "Performance de Vendas";
                        pivotItem.ComponentName = "PerformanceVendas";
                        pivotItem.ShowCaption = true;

                    }
                    if (tipo == "afinidade")
                    {
                        pivotItem.Name = "Afinidade de Produtos";
                        pivotItem.ComponentName = "Afinidade";
                        pivotItem.ShowCaption = true;

                    }
                    if (tipo == "correlacao")
                    {
                        pivotItem.Name = "Correlação";
                        pivotItem.ComponentName = "Correlacao";
                        pivotItem.ShowCaption = true;

                    }

                    // Segmentation adds Cliente and Cluster as columns and Frequencia, ValorTotal
                    // and Recencia as values, and binds the first data source when one exists.
                    if (tipo == "segmentacao")
                    {
                        var dimension = new Dimension("Cliente");
                        dimension.DataMember = "Cliente";
                        var mydim = dimension;
                        pivotItem.Columns.Add(mydim);

                        var dimension2 = new Dimension("Cluster");
                        dimension2.DataMember = "Cluster";
                        var mydim2 = dimension2;
                        pivotItem.Columns.Add(mydim2);

                        var measure = new Measure("Frequencia");
                        pivotItem.Values.Add(measure);

                        var measure3 = new Measure("ValorTotal");
                        pivotItem.Values.Add(measure3);

                        var measure4 = new Measure("Recencia");
                        pivotItem.Values.Add(measure4);

                        pivotItem.Name = "Segmentacao";
                        pivotItem.ComponentName = "Segmentacao";
                        pivotItem.ShowCaption = true;

                        if (dashboard.DataSources.Count > 0)
                        {
                            pivotItem.DataSource = dashboard.DataSources[0];
                        }
                    }

                    // Each duplicate check pairs a component name with its tipo, so only a repeat
                    // of the same kind of pivot is refused; tendencia and unrecognised types have
                    // no check and can be added more than once.
                    if (dashboard.Items.Any(i => i.ComponentName == "PerformanceVendas") && tipo == "performance")
                    {
                        return Json(new RespostaJaAdicionado<string>("Pivot de performance já adicionado!"));
                    }
                    if (dashboard.Items.Any(i => i.ComponentName == "Correlacao") && tipo == "correlacao")
                    {
                        return Json(new RespostaJaAdicionado<string>("Pivot de Correlação já adicionado!"));
                    }
                    if (dashboard.Items.Any(i => i.ComponentName == "Segmentacao") && tipo == "segmentacao")
                    {
                        return Json(new RespostaJaAdicionado<string>("Segmentação já adicionada!"));
                    }
                    // This check matches the lowercase name "analisefinanceira" and only applies
                    // when tipo is exactly that string.
                    if (dashboard.Items.Any(i => i.ComponentName == "analisefinanceira") && tipo == "analisefinanceira")
                    {
                        return Json(new RespostaJaAdicionado<string>("Análise Financeira já adicionada!"));
                    }
                    if (dashboard.Items.Any(i => i.ComponentName == "Afinidade") && tipo == "afinidade")
                    {
                        return Json(new RespostaJaAdicionado<string>("Afinidade já adicionada!"));
                    }

                    if ((!itemExists))
                    {
                        if (tipo == "tendencia")
                        {
                            pivotItem.Name = "Previsão";
                            pivotItem.ShowCaption = true;
                        }

                        // Clearing here also removes the fields that the segmentacao block added,
                        // so every pivot from this branch is saved empty and the messages below
                        // tell the user which fields to place.
                        pivotItem.Columns.Clear();
                        pivotItem.Rows.Clear();
                        pivotItem.Values.Clear();
                        dashboard.Items.Add(pivotItem);
                        // Unlike the grid branches, a new root created here is vertical, and the
                        // layout item is built without a weight.
                        var layoutGroup = dashboard.LayoutRoot;
                        if (layoutGroup == null)
                        {
                            layoutGroup = new DevExpress.DashboardCommon.DashboardLayoutGroup();
                            layoutGroup.Orientation = DevExpress.DashboardCommon.DashboardLayoutGroupOrientation.Vertical;
                            dashboard.LayoutRoot = layoutGroup;
                        }
                        var item = new DevExpress.DashboardCommon.DashboardLayoutItem(pivotItem);
                        layoutGroup.ChildNodes.Add(item);
                    }

                    // The pivot is saved only when the dashboard file exists, but the messages
                    // below are set either way.
                    dashboard.SaveToXml(mpathd);

                }
                // Only tendencia, segmentacao and afinidade set msg and msgt; performance,
                // correlacao and unrecognised types return with both strings empty, even after the
                // pivot is saved.
                if ((!itemExists))
                {
                    if (tipo == "tendencia")
                    {
                        msg = "Pivot de Previsão deve conter ao menos 1 campo na linha, somente 1 campo de Período na coluna (como AnoMês, Ano, Trimestre..) e 1 campo de VALOR !";
                        msgt = "true";
                    }

                    if (tipo == "segmentacao")
                    {
                        msg = "Segmentação de Clientes deve conter ao menos 1 campo na linha, somente 1 campo de Período na coluna (como AnoMês, Ano, Trimestre..) e 1 campo de VALOR!";
                        msgt = "true";
                    }

                    if (tipo == "afinidade")
                    {
                        msg = "Pivot de Afinidade deve conter NECESSARIAMENTE, o PRODUTO na linha, somente 1 campo de Período na coluna (como AnoMês, Ano, Trimestre..) e 1 campo de VALOR!";
                        msgt = "true";
                    }
                }
            }
            else
            {
                if (tipo == "saude")
                {


                    // The config.ini key joins company, module and dashboard id with a suffix for
                    // each feature, so each dashboard keeps its own switch.
                    string mpatho = Session("lempresa") + "_" + Session("modulo") + "_" + dados.dashboardcurrentid + "_osaude";

                    // Any stored value other than "true", including a missing or empty entry, is
                    // read as off, so the first toggle turns the feature on.
                    string sentiment = cread(mpathr() + "/config.ini", mpatho, "", 0);

                    if (sentiment == "true")
                    {
                        sentiment = "false";
                    }
                    else
                    {
                        sentiment = "true";
                    }

                    // The flipped value is written back before the message is chosen, so the
                    // message describes the new state.
                    cwrite(mpathr() + "/config.ini", mpatho, sentiment, "");



                    if (sentiment == "true")
                    {
                        msg = "Para analisar a Saúde da Empresa clique no ícone de Saúde acima na toolbar principal. As informações em tela necessitam ser suficientes para a análise.";

                    }
                    if (sentiment == "false")
                    {
                        msg = "Análise de Saúde desativada!";

                    }


                    msgt = "true";
                }
                if (tipo == "recomendacao")
                {

                    // Same toggle as the block above, stored under its own suffix in the same
                    // config.ini file.
                    string mpatho = Session("lempresa") + "_" + Session("modulo") + "_" + dados.dashboardcurrentid + "_orecomendacao";

                    string sentiment = cread(mpathr() + "/config.ini", mpatho, "", 0);

                    if (sentiment == "true")
                    {
                        sentiment = "false";
                    }
                    else
                    {
                        sentiment = "true";
                    }

                    cwrite(mpathr() + "/config.ini", mpatho, sentiment, "");


                    if (sentiment == "true")
                    {
                        msg = "Para receber Recomendação de Ações, clique no ícone de Recomendações acima na toolbar principal. As informações em tela necessitam ser suficientes para a análise.";

                    }
                    if (sentiment == "false")
                    {
                        msg = "Recomendação de Ações desativada!";

                    }
                    msgt = "true";
                }
                if (tipo == "anomalias")
                {
                    // Same toggle pattern; the key suffix here is "_onomalias".
                    string mpatho = Session("lempresa") + "_" + Session("modulo") + "_" + dados.dashboardcurrentid + "_onomalias";

                    string sentiment = cread(mpathr() + "/config.ini", mpatho, "", 0);

                    if (sentiment == "true")
                    {
                        sentiment = "false";
                    }
                    else
                    {
                        sentiment = "true";
                    }

                    cwrite(mpathr() + "/config.ini", mpatho, sentiment, "");


                    if (sentiment == "true")
                    {
                        msg = "Para detectar Anomalias, clique no ícone de Anomalias acima na toolbar principal. As informações em tela necessitam ser suficientes para a análise.";

                    }
                    if (sentiment == "false")
                    {
                        msg = "Detecção de Anomalias desativada!";

                    }
                    msgt = "true";
                }

                if (tipo == "apresentacao")
                {
                    // Same toggle pattern for the presentation switch, stored under
                    // "_oapresentacao".
                    string mpatho = Session("lempresa") + "_" + Session("modulo") + "_" + dados.dashboardcurrentid + "_oapresentacao";

                    string sentiment = cread(mpathr() + "/config.ini", mpatho, "", 0);

                    

                    if (sentiment == "true")
                    {
                        sentiment = "false";
                    }
                    else
                    {
                        sentiment = "true";
                    }

                    cwrite(mpathr() + "/config.ini", mpatho, sentiment, "");

                    

                    if (sentiment == "true")
                    {
                        msg = "Apresentação ativada no ícone IA!";
                        
                    }
                    if (sentiment == "false")
                    {
                        msg = "Apresentação desativada!";
                        
                    }
                    msgt = "true";

                    
                }
            }
            // Shared exit for every path that did not return early; msgt is "true" only where a
            // branch set it.
            return Json(new RespostaAdicionarIA<string, string>(msg, msgt));
        }
        //Fim addia

        [HttpPost]
        public string UpdateExtractDataSource([FromBody] Prop dados)
        {
            // Returns "offline" whether or not any extract was rebuilt, and returns error text
            // instead on the first failure, which stops processing of the names that remain. dso
            // holds the connection name of the source currently being processed.
            string dso = null;

            string mpathd = dados.pathd;
            string mpathv = mpath("");
            string dashboardcurrentid = dados.dashboardcurrentid;

            // Builds the path the same way addia does, so both actions read and write the same
            // dashboard file.
            string dashboardFolder = mpathv + "/intranet/" + Session("modulo") + "/DashboardWeb/";
            mpathd = dashboardFolder + dashboardcurrentid + ".xml";

            // A path outside the folder returns "offline" without touching any file, the same
            // string a successful run returns.
            if (!IsInsideFolder(dashboardFolder, mpathd))
            {
                return "offline";
            }

            DevExpress.DashboardCommon.Dashboard dashboard = new DevExpress.DashboardCommon.Dashboard();

            ContextManager.SetValue("atualizar", "atualizar");
            // When the dashboard file is missing, no data source is processed and the method still
            // returns "offline".
            if ((System.IO.File.Exists(mpathd)))
            {
                dashboard.LoadFromXml(mpathd);

                var lempresa = ContextManager.GetValue("lempresa");


                var mlogin = Session("login");

                // The modulos.ini key is module + "_" + dashboard id + "_offline"; its value is a
                // comma-separated list of data source names, e.g. "Vendas,Estoque".
                var tfn = read(mpath("") + "//modulos.ini", Session("modulo") + "_" + dashboardcurrentid + "_offline", "", null,0,null);
                // A limit of -1 keeps every piece, and CompareMethod.Binary makes matching on the
                // comma case-sensitive.
                string[] words = Strings.Split(tfn, ",", -1, CompareMethod.Binary);

                // For each listed name every data source is scanned, so a name that matches no SQL
                // source is skipped without an error.
                for (var i = 0; i <= words.Length - 1; i++)
                {
                        foreach (var ds in dashboard.DataSources)
                        {
                            // Only SQL data sources take part; object and other source types are
                            // never extracted here.
                            if (ds is DevExpress.DashboardCommon.DashboardSqlDataSource)

                            {


                                //Retorna o datasource para alteração
                                DevExpress.DashboardCommon.DashboardSqlDataSource datasourceo = (DevExpress.DashboardCommon.DashboardSqlDataSource)ds;

                                // Names are compared with ordinal string equality, so case and any
                                // spaces around the commas in the ini value must match exactly.
                                if (datasourceo.Name == words[i])
                                {
                                    try
                                    {
                                        dso = datasourceo.ConnectionName;



                                        var nome11 = datasourceo.Name;

                                        var nome3 = "";
                                        // The extract uses the first query of the source as its
                                        // data member; a source with no queries leaves nome3
                                        // empty.
                                        if (datasourceo.Queries.Count > 0)
                                        {
                                            try
                                            {
                                            nome3 = datasourceo.Queries[0].Name;
                                            }
                                            catch
                                            {
                                                // On failure a message box is raised and nome3 stays
                                                // empty, so the steps after it still run with an
                                                // empty data member.
                                                Interaction.MsgBox("Erro ao criar modo offline: Datamember não existe!");
                                            }
                                        }

                                        var extr = "" + temustring(nome3).extr;
                                        // Example: query "Vendas", module "vendas" and id "d1"
                                        // give
                                        // <mpath>/intranet/vendas/dados_offline/Vendas<extr>_d1.dat.
                                        var extractfilename = mpath("") + "/intranet/" + Session("modulo") + "/dados_offline/" + nome3 + extr + "_" + dashboardcurrentid + ".dat";

                                        using DevExpress.DashboardCommon.DashboardExtractDataSource extractDataSource = CreateExtractDataSource(nome3, dso, extractfilename, datasourceo, null);


                                        ((DevExpress.DataAccess.Sql.SqlDataSource)datasourceo).Connection.ConnectionString = mpath("") + "|" + ContextManager.GetValue("lempresa") + "|" + Session("login") + "|" + Session("uustring") + "|" + Session("ttustring") + "|" + Session("empstring") + "|" + Session("emptipostring") + "|" + Session("ustring") + "|" + Session("tustring");


                                        ((DevExpress.DataAccess.Sql.SqlDataSource)datasourceo).ConfigureDataConnection += SQLDataSource_ConfigureDataConnection;

                                        // An existing file is refreshed in place; a missing file
                                        // is created in the else branch below.
                                        if (System.IO.File.Exists(extractfilename))
                                        {
                                            try
                                            {
                                                // Both callbacks are empty, so progress and results
                                                // are neither logged nor checked.
                                                Task task = DevExpress.DashboardCommon.DashboardExtractDataSource.UpdateFile(extractDataSource, (fileName, result) =>
                                                {
                                                }, (fileName, result) =>
                                                {
                                                });
                                                // Wait blocks the request until the refresh ends; it
                                                // wraps failures in an AggregateException, so
                                                // ex.Message below is that wrapper's message.
                                                task.Wait();

                                            }
                                            catch (System.Exception ex)
                                            {
                                                // The failure is logged under the source name and
                                                // its message is returned at once, which ends the
                                                // loop.
                                                grava_log("erro ao gerar etl: ", nome11, ex.Message, 0);
                                                return ex.Message;

                                                
                                            }



                                    }
                                    else
                                    {

                                        try
                                        {
                                            // A second extract with the same settings is built for
                                            // the creation path and disposed when this block
                                            // exits.
                                            using (var extractDataSourceV = CreateExtractDataSource(nome3, dso, extractfilename, datasourceo, null))
                                            {
                                                // The file is checked again here, so
                                                // UpdateExtractFile runs only while the .dat file is
                                                // still absent.
                                                if (!System.IO.File.Exists(extractfilename))
                                                {
                                                    extractDataSourceV.UpdateExtractFile();
                                                }
                                            }
                                            // The success entry is written after the using block,
                                            // so it follows the disposal of the extract.
                                            grava_log("atualizado offline: ", nome11, "", 1);

                                        }
                                        catch (System.Exception ex)
                                        {
                                            grava_log("erro ao gerar etl: ", nome11, ex.Message, 1);
                                            return ex.Message;

                                        }

                                    }
                                }
                                    catch (System.Exception ex)
                                    {
                                         // Catches failures that happen before the extract work,
                                         // such as building the path, the extract or the
                                         // connection string, and reports them with a prefix.
                                         return "Erro ao atualizar: " + ex.Message;
                                    }


                                }
                            }

                        }
                }

            }
            // Reached after every listed name is handled, and also when the dashboard file does
            // not exist.
            return "offline";

        }

         /// <summary>
         /// Builds an extract over one data member of an SQL source, or of the object source when
         /// the SQL source is null; the caller must dispose it.
         /// </summary>
         private static DevExpress.DashboardCommon.DashboardExtractDataSource CreateExtractDataSource(string nome, string nomee, string extractfilename, DevExpress.DashboardCommon.DashboardSqlDataSource dso, DevExpress.DashboardCommon.DashboardObjectDataSource dsoo)
        {

            // Example: nome "Vendas" and nomee "conexao1" give the name and component name
            // "Vendas_offline" and the connection name "extract_conexao1".
            var extract = new DevExpress.DashboardCommon.DashboardExtractDataSource(nome + "_offline");
            if (dso != null)
            {
                extract.ExtractSourceOptions.DataSource = dso;
            }
            else
            {
                extract.ExtractSourceOptions.DataSource = dsoo;
            }
            // The data member is the same query name that is used in the names, so the extract
            // reads that single query.
            extract.ExtractSourceOptions.DataMember = nome;

            // The .dat path is supplied by the caller, so this method never decides where the
            // extract file is stored.
            extract.FileName = extractfilename;
            extract.Name = nome + "_offline";
            extract.ComponentName = nome + "_offline";

            extract.ConnectionName = "extract_" + nomee;

            return extract;
        }

        /// <summary>
        /// Handler for an SQL data source's ConfigureDataConnection event.
        /// </summary>
        public void SQLDataSource_ConfigureDataConnection1(object sender, DevExpress.DataAccess.Sql.ConfigureDataConnectionEventArgs e)
        {
            // The as cast gives null when the sender is not a DashboardSqlDataSource, and the
            // method does nothing with the result.
            DevExpress.DashboardCommon.DashboardSqlDataSource currentSqlDataSource = sender as DevExpress.DashboardCommon.DashboardSqlDataSource;

        }

    }
}
