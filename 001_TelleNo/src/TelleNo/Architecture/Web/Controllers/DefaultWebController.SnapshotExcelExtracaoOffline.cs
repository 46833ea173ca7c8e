/*
 * Builds offline data extracts for dashboards and maintains the files around them: Excel snapshot
 * extracts, prompt files, and conversion of object data sources into SQL data sources.
 * extractdatasourc loads a dashboard XML and reads from modulos.ini the names of the SQL data
 * sources that should work offline. On the first run for a source it adds an "_offline" extract
 * data source to the XML, repoints the items and parameters to it, and records the mapping in the
 * company ini. It then writes the source's .dat file. GerarSnapshotExcel writes one Excel extract
 * into a snapshot folder and appends it to a manifest, and ExcluirArquivosSnapshotIncompleto
 * deletes the files that share a snapshot suffix. Before the endpoints use a built path, they
 * check it with CaminhoDentroDaPasta against its base folder, and a false result ends the request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using DevExpress.DashboardCommon;
using BIWebIA;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Rebuilds the extract's parameter list from the dashboard's parameters, keeping each name
        /// and type. The value comes from the first state entry whose name matches
        /// case-insensitively, or else from the dashboard's own value. Example: dashboard parameter
        /// Ano=2020 with state entry "ano"=2023 gives the extract Ano=2023.
        /// </summary>
        private static void AplicarParametrosSnapshot(Dashboard dash, DashboardState? dashboardState, DashboardExtractDataSource extract)
        {
            // Clearing first means a second call on the same extract replaces its parameters
            // instead of adding another copy of each one.
            extract.ExtractSourceOptions.Parameters.Clear();
            foreach (DashboardParameter parametro in dash.Parameters)
            {
                object valor = parametro.Value;

                // When the state is null or has no parameter collection, every parameter keeps its
                // dashboard value.
                if (dashboardState?.Parameters != null)
                {
                    DashboardParameterState? paramState = dashboardState.Parameters.FirstOrDefault(item =>
                        string.Equals(item.Name, parametro.Name, StringComparison.OrdinalIgnoreCase));

                    if (paramState != null)
                    {
                        valor = paramState.Value;
                    }
                }

                extract.ExtractSourceOptions.Parameters.Add(
                    new DashboardParameter(parametro.Name, parametro.Type, valor));
            }
        }
        /// <summary>
        /// Writes one .dat extract of the Excel source into pastaSnapshot and then appends a
        /// manifest entry for it. Any failure throws before the manifest is touched, so every entry
        /// added here refers to a file that existed when the entry was added.
        /// </summary>
        private void GerarSnapshotExcel(
            DashboardExcelDataSource excelSource,
            string dashboardId,
            string sufixoSnapshot,
            string pastaSnapshot,
            SnapshotManifest manifest)
        {
            if (excelSource == null)
            {
                throw new ArgumentNullException(nameof(excelSource));
            }

            // A blank source name falls back to "excel". For example, source unnamed, dashboardId
            // "D1" and suffix "s1" give "excel_D1_s1.dat" before NomeArquivoSeguro is applied.
            string fonteNome = string.IsNullOrWhiteSpace(excelSource.Name) ? "excel" : excelSource.Name;
            string arquivoDat = NomeArquivoSeguro($"{fonteNome}_{dashboardId}_{sufixoSnapshot}.dat");
            string caminhoArquivoDat = Path.Combine(pastaSnapshot, arquivoDat);

            string extractName = NomeArquivoSeguro($"{fonteNome}_snapshot_{sufixoSnapshot}");

            using DashboardExtractDataSource extract = new DashboardExtractDataSource(extractName);
            // Name and ComponentName both use extractName. The connection name embeds the
            // sanitized source name and the snapshot suffix, so extracts from different snapshots
            // get different connection names.
            extract.Name = extractName;
            extract.ComponentName = extractName;
            extract.ConnectionName = "snapshot_file_" + NomeArquivoSeguro(fonteNome) + "_" + sufixoSnapshot;
            extract.ExtractSourceOptions.DataSource = excelSource;
            extract.FileName = caminhoArquivoDat;

            // UpdateExtractFile reads the Excel source and writes the extract to FileName. The
            // existence check that follows turns a missing output file into an IOException.
            extract.UpdateExtractFile();

            if (!System.IO.File.Exists(caminhoArquivoDat))
            {
                throw new IOException("O extract Excel não foi criado: " + caminhoArquivoDat);
            }

            // ArquivoDat stores only the file name, not the folder, so the entry is relative to
            // pastaSnapshot.
            manifest.Fontes.Add(new SnapshotFonteManifest
            {
                Tipo = "Excel",
                FonteNome = fonteNome,
                ComponentName = ObterComponentNameFonte(excelSource.ComponentName, fonteNome),
                DataMember = "",
                ArquivoDat = arquivoDat
            });
        }


        /// <summary>
        /// Returns componentName when it is non-blank, otherwise the fallback name, and "" when
        /// that is null as well.
        /// </summary>
        private static string ObterComponentNameFonte(string? componentName, string nome)
        {
            if (!string.IsNullOrWhiteSpace(componentName))
            {
                return componentName;
            }

            return nome ?? "";
        }
        /// <summary>
        /// Returns "offline" when modulos.ini lists offline sources for this dashboard, even if a
        /// refresh then fails. Returns "" when the dashboard file is missing, lies outside the
        /// DashboardWeb folder, or has no list. An exception is logged and the current value of
        /// eoffline is returned.
        /// </summary>
        public string extractdatasourc(string dashboardcurrentid,string update)
        {
            string eoffline = "";
            try
            {
                // The dashboard file is "<module folder>/DashboardWeb/<id>.xml", where the module
                // comes from the session.
                string p = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardcurrentid + ".xml";
                Dashboard dash = new Dashboard();
                if (CaminhoDentroDaPasta(mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb", p) && System.IO.File.Exists(p))
                {
                    string dpath = mpath("")+"/intranet/"+Session("modulo")+"/dados_offline";
                    // The dados_offline folder must exist before any .dat file is written into it
                    // below.
                    if (!System.IO.Directory.Exists(dpath))
                    {
                        CreateDirectory1(dpath);
                    }
                    dash.LoadFromXml(p);
                    // The key "<modulo>_<id>_offline" holds comma-separated data source names, for
                    // example "Vendas,Estoque". Only SQL data sources whose Name equals one of
                    // these entries are processed.
                    string stroffline = read(mpath("") + "/modulos.ini", Session("modulo") + "_" + dashboardcurrentid+"_offline", "");
                    var soff = stroffline.Split(',');
                    if (!string.IsNullOrEmpty(stroffline))
                    {
                        eoffline = "offline";
                        DevExpress.DashboardCommon.DashboardObjectDataSource oods = null;
                        XDocument xdoc = System.Xml.Linq.XDocument.Load(p);
                        // The outer loop walks every listed name and the inner loop scans every
                        // data source. ToList takes a copy because the body can add a data source
                        // and reload dash while the scan is running.
                        for (int x = 0; x.CompareTo(soff.Length-1) <= 0; x++)
                        {
                            foreach (var ds in dash.DataSources.ToList())
                            {
                                if (ds is DashboardSqlDataSource)
                                {
                                    DashboardSqlDataSource ds2 = ds as DashboardSqlDataSource;
                                    if (ds2.Name == soff[x])
                                    {
                                        string connectionName = ds2.ConnectionName;
                                        string nomedat = ds2.Name;
                                        // The first query's name is both the extract name and the
                                        // file base. temustring appends "_<login>" for per-user
                                        // modules, so query "q1", user "ana" and dashboard "D1"
                                        // give "q1_ana_D1.dat".
                                        string nextract = ds2.Queries[0].Name;
                                        string db = temustring(nextract).extr;
                                        string datafile = mpath("") + "/intranet/" + Session("modulo") + "/dados_offline/" + nextract + db + "_" + dashboardcurrentid + ".dat";
                                        // A file is regenerated only when it is missing or when
                                        // update is "true". Otherwise the existing .dat is left
                                        // untouched.
                                        if ((System.IO.File.Exists(datafile) == false) || (update == "true"))
                                        {
                                            string lempresa = ContextManager.GetValue("lempresa");
                                            string ini = System.IO.Directory.GetCurrentDirectory()+"/" + lempresa + "/TXTs" + "/config_" + lempresa + ".ini";
                                            ini = ini.Replace(@"/", @"/");
                                            // The XML is restructured only on a non-update call,
                                            // and only when no "<query>_offline" source exists
                                            // yet. This keeps repeated calls from adding the same
                                            // offline source twice.
                                            if ((update != "true") && (dash.DataSources.ContainsName(nextract + "_offline") == false))
                                            {
                                                //cria o datasource offline no xml
                                                DashboardExtractDataSource ds3 = new DashboardExtractDataSource(nextract + "_offline");
                                                ds3.ExtractSourceOptions.DataSource = ds2;
                                                ds3.ExtractSourceOptions.DataMember = nextract;
                                                ds3.Name = nextract + "_offline";
                                                ds3.ComponentName = nextract + "_offline";
                                                ds3.ConnectionName = "extract_"+ds2.ConnectionName;
                                                dash.DataSources.Add(ds3);
                                                // Saving and reloading puts the new extract source
                                                // into the file before the raw XML edits below,
                                                // which operate on the file and not on dash.
                                                dash.SaveToXml(p);
                                                dash.LoadFromXml(p);
                                                xdoc = System.Xml.Linq.XDocument.Load(p);
                                                string component_name = "";
                                                // Looks up the original SQL source's ComponentName
                                                // by its Name attribute, because items and
                                                // parameters refer to sources by component name.
                                                var ds_element = xdoc.Descendants("Dashboard")
                                                    .Descendants("DataSources")
                                                    .Elements()
                                                    .FirstOrDefault(d => d.Attribute("Name").Value == nomedat);
                                                if (ds_element != null)
                                                {
                                                    component_name = ds_element.Attribute("ComponentName").Value;
                                                }
                                                var items = xdoc.Descendants("Dashboard")
                                                   .Descendants("Items")
                                                   .Elements();
                                                // Every item whose DataSource attribute equals that
                                                // component name is repointed to the
                                                // "<query>_offline" source. Items without the
                                                // attribute are skipped.
                                                var filteredItems = items.Where(d => d.Attribute("DataSource") != null && (d.Attribute("DataSource").Value ?? "") == (component_name ?? ""));
                                                if (filteredItems != null)
                                                {
                                                    foreach (var item in filteredItems)
                                                    {
                                                        item.Attribute("DataSource").Value = nextract + "_offline";
                                                    }
                                                }
                                                // Parameter children whose DataSourceName equals the
                                                // original component name are repointed to the
                                                // offline source in the same way.
                                                var xparameters = xdoc.Descendants("Dashboard")
                                                    .Descendants("Parameters")
                                                    .Descendants("Parameter")
                                                    .Elements()
                                                    .Where(d=>(d.Attribute("DataSourceName").Value??"")==(component_name??""));
                                                if (xparameters != null)
                                                {
                                                    try
                                                    {
                                                        foreach (var item in xparameters)
                                                        {
                                                            item.Attribute("DataSourceName").Value = nextract + "_offline";
                                                        }
                                                    }
                                                    catch (Exception)
                                                    { }
                                                }
                                                

                                                // After the edited XML is saved, both the XDocument
                                                // and dash are reloaded so that later steps see the
                                                // rewired dashboard.
                                                xdoc.Save(p);
                                                xdoc = System.Xml.Linq.XDocument.Load(p);
                                                dash.LoadFromXml(p);
                                                BaseController lc = new BaseController();
                                                // Records in the company's config ini that
                                                // "<modulo>_<id>_<query>_offline" maps to the
                                                // original source name.
                                                lc.wwrite(ini, modulo + "_" + dashboardcurrentid + "_" + nextract + "_offline", nomedat, System.IO.Directory.GetCurrentDirectory() + "/" + lempresa + "/" + "TXTs" + "/" + modulo);
                                            }

                                            //atualiza
                                            try
                                            {
                                                // The connection-configuration handler is attached
                                                // before the extract runs, so it can adjust the SQL
                                                // connection used during UpdateExtractFile.
                                                ds2.ConfigureDataConnection += SQLDataSource_ConfigureDataConnection;
                                                // The using block disposes the extract after the
                                                // .dat file has been written and the success has
                                                // been logged.
                                                using (var extract = CreateExtractDataSource(nextract, connectionName, datafile, ds2, oods))
                                                {
                                                    extract.UpdateExtractFile();
                                                    grava_log("atualizado offline: ", nextract, "", 1);
                                                }

                                            }
                                            catch (Exception egravetl)
                                            {
                                                // On failure the error is logged and the method
                                                // returns "offline" at once, so any remaining listed
                                                // sources are not refreshed in this call.
                                                grava_log("erro ao gerar etl: ", nextract, egravetl.Message, 1);
                                                return eoffline;
                                            }
                                        }
                                        
                                    }
                                }
                            }

                        }
                        return eoffline;
                    }
                    else
                    {
                        return "";
                    }
                }
                else
                {
                    return "";
                }


            }
            catch (Exception x)
            {
                grava_log("Erro ao gerar offline: ", x.Message, "",0);
                return eoffline;
            }

        }
        /// <summary>
        /// Returns extr = "" unless the first aplicativos row for the current module has porusuario
        /// "true", in which case extr = "_&lt;login&gt;". ustring is "" in both cases. extr is used
        /// as a file-name suffix in extractdatasourc.
        /// </summary>
        public Temstruser temustring(string nome)
        {
            string list = "";
            string u = Session("login");
            string lempresa = ContextManager.GetValue("lempresa");
            Temstruser x = new Temstruser();
            x.extr = list;
            x.ustring = "";
            string porusuario = "";
            // Single quotes in the module name are doubled before it is placed in the SQL string
            // literal.
            var rap = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + (ContextManager.GetValue("modulo") ?? "").Replace("'", "''") + "'", fconexaoap(), "sqlite");
            if (rap != null && rap.Rows.Count > 0)
            {
                porusuario = snull(rap.Rows[0]["porusuario"], "");
                if (porusuario == "true")
                {
                    list = u;
                    x.extr = "_" + list;
                    x.ustring = "";
                }

            }



            return (x);
        }
        /// <summary>
        /// Deletes the files directly inside pastaSnapshot whose names end in
        /// "_&lt;suffix&gt;.&lt;extension&gt;"; for example, suffix "s1" matches "excel_D1_s1.dat".
        /// Blank arguments or a missing folder make it return without deleting anything, and a file
        /// that cannot be deleted does not stop the others.
        /// </summary>
        private static void ExcluirArquivosSnapshotIncompleto(string pastaSnapshot, string sufixoSnapshot)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pastaSnapshot)
                    || string.IsNullOrWhiteSpace(sufixoSnapshot)
                    || !Directory.Exists(pastaSnapshot))
                {
                    return;
                }

                string[] arquivos = Directory.GetFiles(
                    pastaSnapshot,
                    "*_" + sufixoSnapshot + ".*",
                    SearchOption.TopDirectoryOnly);

                foreach (string arquivo in arquivos)
                {
                    try
                    {
                        System.IO.File.Delete(arquivo);
                    }
                    catch
                    {
                        // Não interrompe a rotina de limpeza.
                    }
                }
            }
            catch
            {
                // Não interrompe a rotina de limpeza.
            }
        }

        /// <summary>
        /// Works on two files under the prompts folder: "&lt;dashid&gt;_&lt;itemname&gt;.prompt"
        /// and "&lt;dashid&gt;_&lt;itemname&gt;_arquivopdf.prompt". A path outside the folder gives
        /// BadRequest. A file that does not exist is not an error, and the response is Ok(true).
        /// </summary>
        [HttpPost]
        public IActionResult excluirprompts([FromBody] Idados dados)
        {
            BaseController bc = new BaseController();
            // The prompts folder is separate for each company and module in the session, under the
            // mpathr root.
            var ppath = bc.mpathr() + "/" + Session("lempresa") + "/intranet/" + Session("modulo") + "/prompts";
            string arquivo = ppath + "/" + dados.dashid + "_" + dados.itemname + ".prompt";
            if (!CaminhoDentroDaPasta(ppath, arquivo))
            {
                return BadRequest();
            }
            // Without a PDF value the prompt itself is deleted; with one, only its PDF file.
            if (string.IsNullOrWhiteSpace(dados.arquivopdf) && System.IO.File.Exists(arquivo))
            {
                System.IO.File.Delete(arquivo);
            }
            if (!string.IsNullOrWhiteSpace(dados.arquivopdf))
            {
                arquivo = ppath + "/" + dados.dashid + "_" + dados.itemname + "_arquivopdf.prompt";
                if (!CaminhoDentroDaPasta(ppath, arquivo))
                {
                    return BadRequest();
                }
                if (System.IO.File.Exists(arquivo))
                {
                    System.IO.File.Delete(arquivo);
                }
            }
            
            return (Ok(new RespostaStatus<Boolean>(true)));
        }
        /// <summary>
        /// Both target paths are checked before either file is written, so a rejected request
        /// writes nothing. The prompt file is always overwritten. The PDF file is written only when
        /// arquivopdf is non-blank, and an existing PDF file is otherwise left as it is.
        /// </summary>
        [HttpPost]
        public IActionResult saveprompts([FromBody] Idados dados)
        {
            BaseController bc = new BaseController();
            var ppath = bc.mpathr() + "/" + Session("lempresa") + "/intranet/" + Session("modulo") + "/prompts";
            if (!Directory.Exists(ppath))
            {
                Directory.CreateDirectory(ppath);
            }

            
            string arquivo = ppath + "/" + dados.dashid + "_" + dados.itemname + ".prompt";
            string arquivoPdf = ppath + "/" + dados.dashid + "_" + dados.itemname + "_arquivopdf.prompt";
            if (!CaminhoDentroDaPasta(ppath, arquivo) || !CaminhoDentroDaPasta(ppath, arquivoPdf))
            {
                return BadRequest();
            }
            // Append false truncates the file, and WriteLine stores the prompt text followed by a
            // line break.
            StreamWriter txt = new StreamWriter(arquivo, false, Encoding.UTF8);
            txt.WriteLine(dados.prompts);
            txt.Close();
            if (!string.IsNullOrWhiteSpace(dados.arquivopdf))
            {
                arquivo = arquivoPdf;
                txt = new StreamWriter(arquivo, false, Encoding.UTF8);
                txt.WriteLine(dados.arquivopdf);
                txt.Close();
            }


            return (Ok(new RespostaStatus<Boolean>(true)));
        }
        /// <summary>
        /// Requires the query parameter "pasta". The folder
        /// "&lt;pasta&gt;/Datasources/&lt;modulo&gt;" must lie within mpath and exist. Each object
        /// data source is replaced by a SQL source of the same name, built from the query text in
        /// "&lt;name&gt;.memo". The first object source without a memo aborts the request with
        /// nothing saved. If no source was converted the response is "Nada a converter...", and a
        /// missing dashboard file still returns success.
        /// </summary>
        [HttpPost]
        public IActionResult convertpub([FromBody] Prop dados)
        {
            string path = Request.Query["pasta"].ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(path))
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Pasta requerida!"));
            }

            
            string p = dados.pathd;
            string pathv = mpath("");
            string dashboardcurrentid = dados.dashboardcurrentid;
            path = path + "/Datasources/" + Session("modulo");
            if (!CaminhoDentroDaPasta(pathv, path) || !Directory.Exists(path))
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Pasta não encontrada: " + Request.Query["pasta"].ToString()));
            }
            p = pathv + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardcurrentid + ".xml";
            if (!CaminhoDentroDaPasta(pathv + "/intranet/" + Session("modulo") + "/DashboardWeb", p))
            {
                return Json(new RespostaStatusMensagem<bool, string>(false, "Dashboard não encontrado: " + dashboardcurrentid));
            }

            Dashboard dash = new Dashboard();
            ContextManager.SetValue("atualizar", "atualizar");
            string name = "";
            bool ok = false;
            if (System.IO.File.Exists(p))
            {
                dash.LoadFromXml(p);
                for (int i = 0; i < dash.DataSources.Count; i++)
                {
                    if (dash.DataSources[i] is DevExpress.DashboardCommon.DashboardObjectDataSource)
                    {
                        DevExpress.DashboardCommon.DashboardObjectDataSource oo = (DevExpress.DashboardCommon.DashboardObjectDataSource)dash.DataSources[i];
                        name = oo.Name;
                        String x = path + "/" + name +".memo";
                        if (System.IO.File.Exists(x))
                        {
                            //criando datasource
                            
                            DevExpress.DashboardCommon.DashboardSqlDataSource nsql = new DevExpress.DashboardCommon.DashboardSqlDataSource(name);
                            nsql.ComponentName = name;
                            string sql = "";
                            System.IO.StreamReader txt = new System.IO.StreamReader(path + "/" + name + ".memo", System.Text.Encoding.UTF8);
                            // Blank lines are dropped and the remaining lines are joined with
                            // "\n". For example, "SELECT *", "" and "FROM t" become "SELECT
                            // *\nFROM t".
                            while (txt.Peek() != -1)
                            {
                                string linha = txt.ReadLine();
                                if (linha.Trim() != "") //se a linha não estiver vazia, inclui no texto do Sql
                                {
                                    if (sql != "") {//se a linha não for a primeira, inclui uma quebra de linha no texto
                                        sql += "\n";
                                    }
                                    sql += linha;
                                }
                            }
                            txt.Close();
                            ok = true;
                            // The query, the SQL source and its connection all share the object
                            // source's name. Calculated fields and items therefore keep resolving
                            // against the same name.
                            DevExpress.DataAccess.Sql.CustomSqlQuery query = new DevExpress.DataAccess.Sql.CustomSqlQuery();
                            query.Sql = sql;
                            query.Name = name;
                            nsql.Name = name;
                            nsql.ConnectionName = name;
                            nsql.Queries.Add(query);
                            // Each calculated field is copied to the new source, and its
                            // DataMember is set to name, which is the name of the new source's
                            // only query.
                            for (int x1 = 0; x1 < dash.DataSources[i].CalculatedFields.Count; x1++)
                            {
                                nsql.CalculatedFields.Add(dash.DataSources[i].CalculatedFields[x1]);
                                nsql.CalculatedFields[nsql.CalculatedFields.Count - 1].DataMember = name;
                            }
                            dash.DataSources.Add(nsql);
                            foreach (DevExpress.DashboardCommon.DashboardItem dashboardItem in dash.Items)
                            {
                                if (dashboardItem is DevExpress.DashboardCommon.DataDashboardItem)
                                {
                                    DevExpress.DashboardCommon.DataDashboardItem dataItem = (DevExpress.DashboardCommon.DataDashboardItem)dashboardItem;
                                    if (dataItem.DataSource != oo)
                                    {
                                        continue;
                                    }
                                    // Items that had no DataMember get the query name, because a
                                    // SQL source needs one to select its query. Items that already
                                    // have one keep it.
                                    if (string.IsNullOrEmpty(dataItem.DataMember))
                                    {
                                        dataItem.DataMember = name;
                                    }
                                    dataItem.DataSource = nsql;
                                }
                            }
                            
                            // Removing index i shifts the later sources down by one. The i-- makes
                            // the loop examine index i again, so the next source is not skipped.
                            // The SQL source was appended at the end, and when the loop reaches
                            // it, it fails the object-source test.
                            dash.DataSources.Remove(dash.DataSources[i]);
                            i--;
                        }
                        else
                        {
                            return Json(new RespostaStatusMensagem<bool, string>(false, "Datasource não encontrado: " + x));
                        }
                    }
                    
                }
                if (ok)
                {
                    dash.SaveToXml(p);
                }
                else
                {
                    return Json(new RespostaStatusMensagem<bool, string>(false, "Nada a converter..."));
                }
            }

            return Json(new RespostaStatusMensagem<bool, string>(true, ""));
        }
    }
}
