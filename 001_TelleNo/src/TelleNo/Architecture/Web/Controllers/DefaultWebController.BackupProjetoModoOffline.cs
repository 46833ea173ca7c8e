/*
 * Provides the project-level endpoints of the dashboard controller: pivot row widths and
 * grand-total text read from ini files, saved filter state, default-parameter checks, offline-data
 * detection, backup and restore of a module folder, export, and duplication of a project. Paths
 * are built from a root (mpathr, mpath("") or the current directory), then a company and a module
 * taken from the query string, the session or ContextManager. copiar and Restaurar validate their
 * paths with CaminhosDoProjetoValidos before calling CopyDirectory. temofff first looks for
 * per-dashboard .dat offline files, then inspects ERP/JSON connections in the conexoes table,
 * optionally resynchronising one ERP table before reporting when it was last synchronised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using DevExpress.DashboardCommon;
using DevExpress.DashboardAspNetCore;
using TelleNo.Architecture.Web;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Requires four containment checks to pass, in short-circuit order: the company folder
        /// inside the root, the project path inside the company's intranet folder, the backup
        /// company folder inside BackupGeral, and the backup path inside the backup intranet
        /// folder. For example, emp "../x" makes raiz + "/../x" resolve outside raiz, so the first
        /// check already returns false and no copy happens.
        /// </summary>
        private static bool CaminhosDoProjetoValidos(string raiz, string emp, string caminhoProjeto, string caminhoBackup)
        {
            return EstaDentroDaPasta(raiz, raiz + "/" + emp)
                && EstaDentroDaPasta(raiz + "/" + emp + "/intranet", caminhoProjeto)
                && EstaDentroDaPasta(raiz + "/BackupGeral", raiz + "/BackupGeral/" + emp)
                && EstaDentroDaPasta(raiz + "/BackupGeral/" + emp + "/intranet", caminhoBackup);
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and trims trailing separators. The path is
        /// inside if it equals the folder or starts with the folder plus a separator, so
        /// "/data/app2" is not treated as inside "/data/app". Relative inputs resolve against the
        /// process current directory, and an empty folder falls back to the filesystem root.
        /// </summary>
        private static bool EstaDentroDaPasta(string pasta, string caminho)
        {
            // Windows paths are case-insensitive, so matching ignores case there and is exact
            // elsewhere.
            var comparacao = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(pasta) ? Path.DirectorySeparatorChar.ToString() : pasta));
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(caminho));
            // TrimEndingDirectorySeparator leaves the separator on root paths such as "/" or
            // "C:\", so the separator is only appended when it is missing, to avoid doubling it.
            var prefixo = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
            return string.Equals(fullPath, basePath, comparacao) || fullPath.StartsWith(prefixo, comparacao);
        }
        /// <summary>
        /// Returns the "tamanho-linha-pivot" value for one pivot row of formatacao.ini under path,
        /// or null when componenteId is empty or an exception is logged. Example: dashboard "D1",
        /// componenteId "pv1" and nomeLinha "Region,Country" yield section "D1_pv1_Region".
        /// </summary>
        private object? ObtenhaTamanhoLinhaPivotPeloNomeLinha(string componenteId, string nomeLinha, string path, string dashboard)
        {
            try
            {
                if (!string.IsNullOrEmpty(componenteId))
                {
                    // A comma-separated row name stands for a nested row, and only its first level
                    // is used to build the section name.
                    if (Strings.InStr(nomeLinha, ",", Microsoft.VisualBasic.CompareMethod.Binary) > 0)
                    {
                        var arrNomelinha = Strings.Split(nomeLinha, ",");
                        nomeLinha = arrNomelinha[0];
                    }
                    
                    // The section name joins dashboard, component and trimmed row name with
                    // underscores, matching the keys read by ObtenhaTamanhoLinhasPivot.
                    var width = Strings.Trim(rread1(path + "/formatacao.ini",
     dashboard + "_" + componenteId + "_" + nomeLinha.Trim(),
     "tamanho-linha-pivot", ""
     ));
                    return width;
                }
            }
            catch (Exception ex)
            {
                this.grava_log("Erro ao salvar", ex.Message, "", 0);
            }
            return null;
        }

        /// <summary>
        /// Returns one key/value entry per requested row name, holding its pivot row width, plus a
        /// final entry keyed "textototal" holding the pivot grand-total caption. The base folder is
        /// dados.path + "/intranet/" + the session module. Returns null when componenteId is empty
        /// or on any logged exception. Unlike the single-row variant, row names here are not split
        /// on commas.
        /// </summary>
        [HttpPost]
        public List<ItemsDictionary> ObtenhaTamanhoLinhasPivot([FromBody] Prop dados)
        {
            var componenteId = dados.componenteId;
            var nomeLinhaArr = dados.nomeLinha;
            var path = dados.path;
            var dashboard = dados.dashboard;
            try
            {
                path = path + "/intranet/" + Session("modulo");
                path = path.Replace("/", "/");
                if (!string.IsNullOrEmpty(componenteId))
                {

                    var listResponse = new List<ItemsDictionary>();

                    // A null nomeLinha list makes the foreach throw, which the catch logs before
                    // returning null.
                    foreach (var nomeLinha in nomeLinhaArr)
                    {
                        // Example: dashboard "D1", component "pv1" and row " Ano " read section
                        // "D1_pv1_Ano", while the entry key keeps the untrimmed " Ano ".
                        string width = Strings.Trim(rread1(path + "/formatacao.ini",
                                        dashboard + "_" + componenteId + "_" + nomeLinha.Trim(),
                                        "tamanho-linha-pivot", ""
                                        ));

                        var o = new ItemsDictionary();
                        o.key = nomeLinha;
                        o.value = width;
                        listResponse.Add(o);
                    }
                    // From here on, path holds a file rather than a folder, so a per-component
                    // file can replace it for the total-text lookup.
                    path = path.Replace("/", "/") + "/formatacao.ini";

                    string textoTotalGeral = "";

                    // A per-component ini under pathformat(dashboard) overrides the module's
                    // formatacao.ini, but only for the grand-total text; row widths always come
                    // from the module file.
                    var pathUserCheck = pathformat(dashboard);
                    pathUserCheck = pathUserCheck + "/" + componenteId + ".ini";
                    pathUserCheck = pathUserCheck.Replace("/", "/");
                    if (System.IO.File.Exists(pathUserCheck))
                    {
                        path = pathUserCheck;
                    }
                    // The total text sits in section dashboard_componenteId, without a row suffix.
                    textoTotalGeral = rread1(path,
                                        dashboard + "_" + componenteId,
                                        "pivot-texto-total-geral", "");
                    var o1 = new ItemsDictionary();
                    o1.key = "textototal";
                    o1.value = textoTotalGeral;
                    listResponse.Add(o1);
                    return listResponse;
                }

            }
            catch (Exception ex)
            {
                this.grava_log("Erro ao salvar", ex.Message, "", 0);
            }
            return null;

        }

        /// <summary>
        /// Returns the saved filter state of the selected dashboard as DevExpress DashboardState
        /// JSON and also stores it in ViewBag.filtrospre. Returns an empty string when nothing is
        /// saved and null when an exception is logged. States live in stateDashboard.ini of the
        /// module folder, keyed either per machine or per login, depending on the module's row in
        /// aplicativos.
        /// </summary>
        [HttpPost]
        public string ObterFiltrosPreDefinidos([FromBody] Prop dados)
        {
            var dashboardIdSelected = dados.dashboardIdSelected;
            var path = dados.path;
            try
            {
                string dashboardState = "";
                var pathAppConfigured = path + "/intranet/" + Session("modulo");
                pathAppConfigured = pathAppConfigured.Replace("/", "/");
                // The module used in this query comes from ContextManager, with quotes doubled,
                // while the ini folder uses Session("modulo").
                System.Data.DataTable dtApp = ExecutaSQLDataTable("Select * from aplicativos where " +
                    "modulo='" + (ContextManager.GetValue("modulo") ?? "").Replace("'", "''") + "'" +
                    "", (fconexaoap()).ToString()
                    , "sqlite", "", "", 0, null, "", false);
                string lSalvarFiltroMestreEstacao = "";
                string lusarAutoSalvarCompartilharEstadoDashFiltro = "";
                if (dtApp is not null && dtApp.Rows.Count > 0)
                {
                    lSalvarFiltroMestreEstacao = snull(dtApp.Rows[0]["lSalvarFiltroMestreEstacao"], "");
                    lusarAutoSalvarCompartilharEstadoDashFiltro = snull(dtApp.Rows[0]["lusarAutoSalvarCompartilharEstadoDashFiltro"], "");
                }
                // Only the exact lowercase string "true" enables per-machine storage; any other
                // value, or a missing aplicativos row, keys the state by the user's login.
                if (lSalvarFiltroMestreEstacao == "true")
                {
                    // The machine id comes from the SalvarFiltroMestreEstacaoMachineId cookie, or
                    // the current context's string form when the cookie is absent.
                    string machineId = base.HttpContext.Request.Cookies["SalvarFiltroMestreEstacaoMachineId"] ?? Convert.ToString(ContextManager.GetCurrentCtx());
                    dashboardState = Strings.Trim(rread(pathAppConfigured + "/stateDashboard.ini", "stateDashboard_" + machineId + "_" + dashboardIdSelected));

                }
                else
                {
                    dashboardState = Strings.Trim(rread(pathAppConfigured + "/stateDashboard.ini", "stateDashboard_" + Session("login") + "_" + dashboardIdSelected));

                }
                if (!string.IsNullOrEmpty(dashboardState))
                {
                    DevExpress.DashboardCommon.DashboardState state = new DevExpress.DashboardCommon.DashboardState();

                    // The stored value is URL-encoded JSON; loading it into DashboardState and
                    // saving again returns JSON in the library's own format, and a load failure
                    // ends in the catch block with a null result.
                    state.LoadFromJson(System.Web.HttpUtility.UrlDecode(dashboardState));

                    ViewBag.filtrospre = state.SaveToJson();

                    return state.SaveToJson();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                this.grava_log("Erro ao salvar", ex.Message, "", 0);
            }
            return null;

        }

        /// <summary>
        /// Reports whether paramConexao.ini in the session module's folder contains a section named
        /// after the dashboard; any exception is logged and yields false.
        /// </summary>
        [HttpPost]
        public bool VerificaSePossuiParametroDefaultDashboard([FromBody] Prop dados)
        {
            var path = dados.path;
            var dashboard = dados.dashboard;
            try
            {
                path = path + "/intranet/" + Session("modulo");
                path = path.Replace("/", "/");
                return checkIfFileHasSection(path + "/paramConexao.ini", dashboard);
            }
            catch(Exception ex)
            {
                this.grava_log("Erro ", ex.Message, "", 0);
            }
            return false;

        }

        /// <summary>
        /// Backs up the live module folder root/emp/intranet/modulo into
        /// root/BackupGeral/emp/intranet/modulo. emp and modulo come from the query string, or from
        /// ContextManager and the session when blank. Invalid paths and exceptions return JSON with
        /// ok=false and a message instead of an HTTP error.
        /// </summary>
        [HttpPost]
        public IActionResult copiar()
        {
            try
            {
                string emp = (string?)Request.Query["lempresa"];
                if (string.IsNullOrEmpty(Strings.Trim(emp)))
                {
                    emp = ContextManager.GetValue("lempresa") ?? string.Empty;
                }
                string modulo = (string?)Request.Query["modulo"];
                if (string.IsNullOrEmpty(Strings.Trim(modulo)))
                {
                    modulo = Session("modulo");
                }
                // Backslashes are normalised only in the source path; validation still compares
                // both paths after GetFullPath resolves them.
                string strPath = mpathr().Replace("\\", "/") + "/" + emp + "/intranet/" + modulo;
                string destPath = mpathr() + "/BackupGeral/" + emp + "/intranet/" + modulo;

                if (!CaminhosDoProjetoValidos(mpathr(), emp, strPath, destPath))
                {
                    return Json(new
                    {
                        ok = false,
                        message = "Houve um erro e não foi possível realizar a cópia: caminho inválido."
                    });
                }

                // The destination must exist before CopyDirectory runs; CreateDirectory also
                // creates any missing parent folders.
                if (!System.IO.Directory.Exists(destPath))
                {
                    System.IO.Directory.CreateDirectory(destPath);
                }
                var operationResult = CopyDirectory(strPath, destPath, 0);
                // An OkObjectResult that carries something other than a CopyResult is passed back
                // to the caller unchanged; any other result is reported as success, and the
                // message asks the user to check the log.
                if (operationResult is OkObjectResult okResult &&
                okResult.Value is not CopyResult)
                {
                    return operationResult;
                }
                return Json(new
                {
                    ok = true,
                    message = "Cópia realizada na pasta: " + destPath + " Verifique o log para possíveis erros!",
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    ok = false,
                    message = "Houve um erro e não foi possível realizar a cópia: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Lists the dashboard parameters flagged for the first load, as "Name1,Name2," with a
        /// trailing comma. It clears the context values "nn" and "dsto" first. The XML is read from
        /// mpath("") while the flags come from paramConexao.ini under dados.path, section
        /// dashboardId, key "primeiroparametro_" + name. Example: P1 flagged "True" and P2 unset
        /// give "P1,". Returns "" when the XML file is missing.
        /// </summary>
        [HttpPost]
        public string obterParam([FromBody] Prop dados)
        {

            ContextManager.SetValue("nn", "");
            ContextManager.SetValue("dsto", "");
            string dashboardId = dados.dashboardId;
            string String_Renamed = "";
            var arquivoXml = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardId + ".xml";
            if (System.IO.File.Exists(arquivoXml))
            {
                XDocument doc = XDocument.Load(arquivoXml);
                Dashboard dashboard = new Dashboard();

                dashboard.LoadFromXDocument(doc);

                for (int ii = 0; ii <= (dashboard.Parameters.Count - 1); ii++)
                {

                    
                    DevExpress.DashboardCommon.DashboardParameter parametro = dashboard.Parameters[ii];

                    string parametroPrimeiraCarga = (rread1(dados.path + "/paramConexao.ini", (dashboardId), "primeiroparametro_" + parametro.Name, "")).ToString().Trim();

                    // The comparison is exact, so "true" in lowercase does not count as flagged.
                    if (parametroPrimeiraCarga == "True")
                    {
                        String_Renamed = String_Renamed + parametro.Name + "" + ",";
                    }
                }

            }

            return String_Renamed;


        }

        /// <summary>
        /// Tells the page whether the dashboard shows offline data, and since when. It first reads
        /// the "&lt;modulo&gt;_&lt;dashboardId&gt;_offline" list from the company's modulos.ini and
        /// returns on the first existing .dat cache file with its last write time. Otherwise it
        /// checks JSON and ERP connections backed by local tables, collecting their last sync
        /// times. With sincronizarErp set, each offline ERP table is refreshed before its status is
        /// read.
        /// </summary>
        [HttpPost]
        public IActionResult temofff(string dashboardId, bool sincronizarErp = false)
        {
            string emp = (ContextManager.GetValue("lempresa") ?? string.Empty);
            BaseController cc = new BaseController();
            if (string.IsNullOrEmpty(dashboardId))
            {
                dashboardId = Session("dashboardid");

            }
            // The value is a comma-separated list of data source names, which turns offline mode
            // on for those sources.
            var strService = cc.read(Directory.GetCurrentDirectory() + "/" + emp + "/modulos.ini", Session("modulo") + "_" + dashboardId + "_offline", "", emp, 0, null);

            if (!string.IsNullOrEmpty(Strings.Trim(strService)))
            {
                string strPath = (Directory.GetCurrentDirectory() + "/" + emp + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardId + ".xml");

                Dashboard dashboard1 = new Dashboard();


                if (System.IO.File.Exists(strPath))
                {

                    dashboard1.LoadFromXml(strPath);

                    var arrservice = Strings.Split(strService, ",");
                    // The loop returns as soon as one cache file exists, so at most one timestamp
                    // is reported in this phase.
                    foreach (var dataSource in dashboard1.DataSources)
                    {
                        if (dataSource is DevExpress.DashboardCommon.DashboardSqlDataSource)
                        {
                            DevExpress.DashboardCommon.DashboardSqlDataSource dashboardSqlDataSource = dataSource as DevExpress.DashboardCommon.DashboardSqlDataSource;
                            // Only SQL data sources named in the offline list are considered;
                            // Contains here compares exactly, including case.
                            if (!arrservice.Contains(dashboardSqlDataSource.Name))
                            {
                                continue;
                            }
                            string dataMemberName = "";
                            // With no queries, dataMemberName stays empty and the file name starts
                            // directly with the extr suffix.
                            if (dashboardSqlDataSource.Queries.Count > 0)
                            {
                                try
                                {
                                    dataMemberName = dashboardSqlDataSource.Queries[0].Name;
                                }
                                catch
                                {
                                    Interaction.MsgBox("Erro ao criar modo offline: Datamember não existe!", MsgBoxStyle.OkOnly, null);
                                }
                            }

                            string extr = temustring(dataMemberName).extr;
                            // Example: data member "Vendas", an empty extr and dashboard "D7" give
                            // dados_offline/Vendas_D7.dat.
                            string path = Directory.GetCurrentDirectory() + "/" + emp + "/intranet/" + Session("modulo") + "/dados_offline/" + dataMemberName + extr + "_" + dashboardId + ".dat";

                            if (System.IO.File.Exists(path))
                            {

                                FileInfo fileInfo = new FileInfo(path);
                                var dataultimaatualizacao = "ATENÇÃO: os dados estão operando em modo offline (última atualização: " + fileInfo.LastWriteTime.ToString() + ")";
                                return Json(new
                                {
                                    ok = true,
                                    msg = dataultimaatualizacao
                                });
                            }
                        }
                        // Object data sources are checked whether or not they appear in the
                        // offline list, and their path is built from cc.mpathr() rather than the
                        // current directory.
                        if (dataSource is DevExpress.DashboardCommon.DashboardObjectDataSource)
                        {
                            DevExpress.DashboardCommon.DashboardObjectDataSource objectDataSource = (DevExpress.DashboardCommon.DashboardObjectDataSource)dataSource;

                            string objectName = objectDataSource.Name;
                            string path = cc.mpathr() + "/" + emp + "/intranet/" + Session("modulo") + "/dados_offline/" + objectName + "_" + dashboardId + ".dat";
                            if (System.IO.File.Exists(path))
                            {

                                FileInfo fileInfo = new FileInfo(path);
                                var dataultimaatualizacao = "ATENÇÃO: os dados estão operando em modo offline (última atualização: " + fileInfo.LastWriteTime.ToString() + ")";
                                return Json(new
                                {
                                    ok = true,
                                    msg = dataultimaatualizacao
                                });
                            }
                        }


                    }
                }
            }

            // conexões ERP/JSON sincronizadas em tabelas locais (modo offline)
            try
            {
                // This phase also runs when the offline list is empty or the first phase found no
                // cache file.
                var dashxml = System.IO.Directory.GetCurrentDirectory() + "/" + emp + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardId + ".xml";
                if (System.IO.File.Exists(dashxml))
                {
                    var dash = new Dashboard();
                    dash.LoadFromXml(dashxml);
                    // SQL sources contribute their ConnectionName and object sources their Name;
                    // blank names are dropped and duplicates are removed ignoring case.
                    var conexoesDash = dash.DataSources.OfType<DevExpress.DashboardCommon.DashboardSqlDataSource>().Select(source => source.ConnectionName)
                        .Concat(dash.DataSources.OfType<DevExpress.DashboardCommon.DashboardObjectDataSource>().Select(source => source.Name))
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase);
                    var offlineSamples = new List<string>();
                    var offlineSchedule = false;
                    foreach (string nome in conexoesDash)
                    {
                        // Normalises the name to the conexoes key by removing every "_net" and
                        // cutting at the first "||"; for example, "Vendas_net||api" becomes
                        // "Vendas".
                        var nomeConexao = nome.Replace("_net", "", StringComparison.OrdinalIgnoreCase);
                        var separador = nomeConexao.IndexOf("||", StringComparison.Ordinal);
                        if (separador >= 0)
                        {
                            nomeConexao = nomeConexao.Substring(0, separador);
                        }

                        var empEsc = emp.Replace("'", "''");
                        var nomeEsc = nomeConexao.Trim().Replace("'", "''");
                        var loginEsc = Session("login").Replace("'", "''");
                        // A connection owned by the current user is preferred; the second
                        // condition falls back to any user's connection with that company and
                        // name. Single quotes are doubled in every value.
                        var condicoes = new[]
                        {
                            "empresa='" + empEsc + "' and nome='" + nomeEsc + "' and usuario='" + loginEsc + "'",
                            "empresa='" + empEsc + "' and nome='" + nomeEsc + "'"
                        };

                        var dtc = ExecutaSQLDataTable("Select * from conexoes where " + condicoes[0],
                            fconexaocon(), "sqlite", "", "", 0, null, "", false);
                        if (dtc is null || dtc.Rows.Count == 0)
                        {
                            dtc = ExecutaSQLDataTable("Select * from conexoes where " + condicoes[1],
                                fconexaocon(), "sqlite", "", "", 0, null, "", false);
                        }
                        if (dtc is null || dtc.Rows.Count == 0) continue;

                        var tipo = snull(dtc.Rows[0]["tipo"], "");
                        // A JSON connection adds a sample only when its schedule is active. It
                        // also sets scheduledRefresh, and its table name is derived from the row's
                        // nome and usuario.
                        if (string.Equals(tipo, "json", StringComparison.OrdinalIgnoreCase))
                        {
                            var row = dtc.Rows[0];
                            if (JsonApiConnectionReader.ScheduleActive(row))
                            {
                                offlineSchedule = true;
                                var table = JsonApiConnectionReader.TableName(snull(row["nome"], ""), snull(row["usuario"], ""));
                                var status = ErpOfflineService.GetTableSyncStatus(this, emp, table);
                                var last = "primeira carga ainda não registrada";
                                // A missing status or an unparsable LastSync keeps the "first load
                                // not yet recorded" text; otherwise the time is shown in local
                                // dd/MM/yyyy HH:mm:ss.
                                if (DateTimeOffset.TryParse(status?.LastSync, out var lastDto))
                                    last = lastDto.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                                offlineSamples.Add(last);
                            }
                        }
                        else if (MarketingIntegrationApiService.IsMarketingConnection(tipo) || string.Equals(tipo, "Beltaro - Fendatra", StringComparison.OrdinalIgnoreCase))
                        {
                            // For marketing connections, or the one other connection type named
                            // above, the stored connection string is deciphered, and IsOffline
                            // reports whether it points at a local offline table and which one.
                            var stringConexao = decifrar(snull(dtc.Rows[0]["cstring"], ""), false, false, "");
                            if (ErpConnectionReader.IsOffline(stringConexao, out var offlineTable))
                            {
                                // The matching schedule has the same provider and an endpoint key
                                // (from EndpointKeys plus EndpointKey) that SafeName("erp_" +
                                // provider + "_" + key) maps to the offline table. When none
                                // matches, the exception is caught below and returned as a
                                // retrySync response.
                                if (sincronizarErp)
                                {
                                    var provider = ErpOfflineService.NormalizeProvider(tipo);
                                    var schedule = ErpOfflineService.LoadSchedules(this, emp)
                                        .FirstOrDefault(s => s.Provider == provider &&
                                                            (s.EndpointKeys ?? Array.Empty<string>())
                                                            .Append(s.EndpointKey ?? "")
                                                            .Any(k => ErpOfflineService.SafeName("erp_" + provider + "_" + k) == offlineTable));

                                    if (schedule == null)
                                        throw new InvalidOperationException("Agendamento da conexão offline não encontrado.");

                                    // The same predicate that selected the schedule guarantees
                                    // that this First finds a key.
                                    var endpointKey = (schedule.EndpointKeys ?? Array.Empty<string>())
                                        .Append(schedule.EndpointKey ?? "")
                                        .First(k => ErpOfflineService.SafeName("erp_" + provider + "_" + k) == offlineTable);
                                    // A one-endpoint copy of the schedule, with its Id suffixed by
                                    // the endpoint key, limits the online query and the upsert to
                                    // this table only.
                                    var singleSchedule = new ErpOfflineSchedule
                                    {
                                        Id = schedule.Id + "-" + endpointKey,
                                        Provider = provider,
                                        EndpointKey = endpointKey,
                                        TableName = offlineTable,
                                        ParametersJson = schedule.ParametersJson,
                                        KeyColumns = schedule.KeyColumns
                                    };
                                    var dados = ErpOfflineService.QueryOnline(this, emp, singleSchedule);
                                    ErpOfflineService.Upsert(this, emp, singleSchedule, dados, null, default, true);
                                }

                                // The status is read after the optional sync, so a successful
                                // refresh shows its new timestamp.
                                var status = ErpOfflineService.GetTableSyncStatus(this, emp, offlineTable);
                                var last = "ainda não registrada";
                                if (status != null && DateTimeOffset.TryParse(status.LastSync, out var lastDto))
                                    last = lastDto.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                                offlineSamples.Add(last);
                            }
                        }
                    }
                    // Identical timestamps are merged and the rest are joined with " | ", so
                    // several connections synced at the same moment appear once.
                    if (offlineSamples.Count > 0)
                    {
                        return Json(new
                        {
                            ok = true,
                            offline = true,
                            scheduledRefresh = offlineSchedule,
                            msg = "Dados em modo offline. Última atualização: " + string.Join(" | ", offlineSamples.Distinct())
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is always logged, but only a sync request gets the retrySync answer; a
                // plain check falls through to ok=false.
                grava_log("Erro ao verificar ERP offline no temofff", ex.Message, "", 1);
                if (sincronizarErp)
                {
                    return Json(new
                    {
                        ok = false,
                        retrySync = true,
                        msg = "Não foi possível concluir a atualização dos dados. Tente novamente mais tarde."
                    });
                }
            }

            return Json(new
            {
                ok = false,
            });
        }
        /// <summary>
        /// Returns "offline" when the module's modulos.ini lists offline sources for the dashboard,
        /// its XML exists, and any SQL data source name equals an entry in that list; otherwise it
        /// returns "". When the XML exists, it also creates the dados_offline folder if that folder
        /// is missing. Unlike temofff, it does not look for cache files.
        /// </summary>
        public object temoff(string dashboardcurrentid, string update)
        {
            string emp = (ContextManager.GetValue("lempresa") ?? string.Empty);
            string empresa = emp;
            empresa = emp;
            BaseController cc = new BaseController();
            if (string.IsNullOrEmpty(dashboardcurrentid))
            {
                dashboardcurrentid = Session("dashboardid");

            }
            var strService = cc.read(Directory.GetCurrentDirectory() + "/" + empresa + "/modulos.ini", Session("modulo") + "_" + dashboardcurrentid + "_offline", "", null, 0, null);
            var arrservice = Strings.Split(strService, ",");
            if (!string.IsNullOrEmpty(strService))
            {
                string strPath = (Directory.GetCurrentDirectory() + "/" + empresa + "/intranet/"+ Session("modulo") + "/DashboardWeb/" + dashboardcurrentid + ".xml");

                Dashboard dashboard1 = new Dashboard();


                if (System.IO.File.Exists(strPath))
                {
                    string strOffLinePath = (Directory.GetCurrentDirectory() + "/" + empresa + "/intranet/" + Session("modulo") + "/dados_offline");
                    if (!Directory.Exists(strOffLinePath))
                    {
                        CreateDirectory1(strOffLinePath);
                    }

                    dashboard1.LoadFromXml(strPath);

                    // Each list entry is compared, exactly, against every SQL data source, and the
                    // first match returns.
                    for (int i = 0; i <= arrservice.Length - 1; i++)
                    {
                        foreach (DevExpress.DashboardCommon.DashboardSqlDataSource dataSource in dashboard1.DataSources.OfType<DevExpress.DashboardCommon.DashboardSqlDataSource>())
                        {
                            if (dataSource.Name == arrservice[i])
                            {
                                return "offline";
                            }





                        }
                    }
                }
            }

            return "";



        }

        /// <summary>
        /// Copies the backup folder root/BackupGeral/emp/intranet/modulo back over the live module
        /// folder, taking emp and modulo the same way as copiar. Arguments are passed to
        /// CaminhosDoProjetoValidos with the live path as the project path and the backup as the
        /// backup path. Results and errors come back as JSON with ok and message.
        /// </summary>
        [HttpPost]
        public IActionResult Restaurar()
        {
            try
            {
                string emp = (string?)Request.Query["lempresa"];
                if (string.IsNullOrEmpty(Strings.Trim(emp)))
                {
                    emp = ContextManager.GetValue("lempresa") ?? string.Empty;
                }
                string modulo = (string?)Request.Query["modulo"];
                if (string.IsNullOrEmpty(Strings.Trim(modulo)))
                {
                    modulo = Session("modulo");
                }
                string destPath = mpathr().Replace("\\", "/") + "/" + emp + "/intranet/" + modulo;
                string strPath = mpathr() + "/BackupGeral/" + emp + "/intranet/" + modulo;

                if (!CaminhosDoProjetoValidos(mpathr(), emp, destPath, strPath))
                {
                    return Json(new
                    {
                        ok = false,
                        message = "Houve um erro e não foi possível restaurar o dashboard: caminho inválido."
                    });
                }

                // When no backup exists, an empty backup folder is created and copied, so the call
                // still reports success.
                if (!System.IO.Directory.Exists(strPath))
                {
                    System.IO.Directory.CreateDirectory(strPath);
                }
                var operationResult = CopyDirectory(strPath, destPath, 0);
                // As in copiar, a non-CopyResult OkObjectResult from CopyDirectory is returned to
                // the caller unchanged.
                if (operationResult is OkObjectResult okResult &&
                okResult.Value is not CopyResult)
                {
                    return operationResult;
                }
                return Json(new
                {
                    ok = true,
                    message = "Dashboard restaurado com sucesso!",
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    ok = false,
                    message = "Houve um erro e não foi possível restaurar o dashboard: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Exports dashboards through ExportarDashboard, which returns the path of the produced
        /// file. Modules and companies are comma lists that default to the session values. A single
        /// module returns its file directly, or 400 when the file is missing. Several modules are
        /// zipped into ExportacaoDashboards.zip, which skips blank module entries and missing
        /// files.
        /// </summary>
        [HttpPost]
        public ActionResult Exportar(string tipoExp, string modulo1="", string emp1="")
        {

            if (modulo1 == "")
            {
                modulo1 = Session("modulo") ;
            }
            if (emp1 == "")
            {
                emp1 = Session("lempresa") ;
            }
            var modulosArr = Strings.Split(modulo1, ",");
            var empArr = Strings.Split(emp1, ",");
            // With one module, only the first company entry is used, even when several are given.
            if (modulosArr.Length == 1)
            {
                string modulo = modulosArr[0];
                string emp = empArr[0];
                string arquivo1 = ExportarDashboard(tipoExp, modulo, emp);
                if (!System.IO.File.Exists(arquivo1)) return BadRequest("Arquivo não encontrado.");
                var bytes = System.IO.File.ReadAllBytes(arquivo1);
                return File(bytes, "application/octet-stream", Path.GetFileName(arquivo1));
            }
            else
            {
                using (var ms = new MemoryStream())
                {
                    string arquivo1 = "";
                    // The archive is opened with leaveOpen=true, so the memory stream stays usable
                    // after the archive is disposed; disposing the archive writes the zip
                    // directory, which is why the bytes are read after this block ends.
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        for (int i = 0; i < modulosArr.Length; i++)
                        {
                            modulo = modulosArr[i];
                            // One company applies to every module; otherwise companies pair with
                            // modules by position, for example "A,B" with "m1,m2" exports m1 of A
                            // and m2 of B.
                            string emp = empArr.Length == 1 ? empArr[0] : empArr[i];
                            if (!string.IsNullOrEmpty(Strings.Trim(modulo)))
                            {
                                grava_log("exportar-1", tipoExp, "", 1);
                                arquivo1 = ExportarDashboard(tipoExp, modulo, emp);

                                if (System.IO.File.Exists(arquivo1))
                                {
                                    // Each file becomes an entry named after its file name only,
                                    // with optimal compression.
                                    var entry = zip.CreateEntry(Path.GetFileName(arquivo1), System.IO.Compression.CompressionLevel.Optimal);
                                    using (var entryStream = entry.Open())
                                    using (var fs = System.IO.File.OpenRead(arquivo1))
                                        fs.CopyTo(entryStream);
                                }
                            }
                        }
                    }
                    

                    ms.Position = 0;
                    return File(ms.ToArray(), "application/zip", "ExportacaoDashboards.zip");
                }

            }


        }

        /// <summary>
        /// Duplicates the session module as a new project named dados.projeto under
        /// mpath("")/intranet. It rejects paths that resolve outside intranet and names already in
        /// aplicativos for the company. It copies the DashboardWeb and formatacoes folders and four
        /// ini files, then duplicates the module's aplicativos and dicionario rows under the new
        /// name. Failures come back as JSON with ok=false.
        /// </summary>
        [HttpPost]
        public ActionResult Duplicar([FromBody] Prop dados)
        {
            try
            {
                var projeto = dados.projeto;
                // Example: projeto "../outro" resolves outside the intranet folder and is rejected
                // before any file or row is touched.
                if (!EstaDentroDaPasta(mpath("") + "/intranet", mpath("") + "/intranet/" + projeto))
                {
                    return Json(new { ok = false, message = "Houve um erro e não foi possível realizar a cópia: caminho inválido." });
                }

                string emp = (string?)Request.Query["lempresa"];
                if (string.IsNullOrEmpty(Strings.Trim(emp)))
                {
                    emp = ContextManager.GetValue("lempresa") ?? string.Empty;
                }
                string modulo = Session("modulo");
                var comandoDuplicarProjeto = "Select * from aplicativos where empresa = '"+ emp?.Replace("'", "''") + "'" +
                    " and modulo='"+ projeto?.Replace("'", "''") +"'"+
                    "";
                System.Data.DataTable dtApp = ExecutaSQLDataTable(comandoDuplicarProjeto, (fconexaoap()).ToString()
                    , "sqlite", "", "", 0, null, "", false);
                // The existence check covers only the company and project pair in aplicativos;
                // folders already on disk do not block duplication.
                if (dtApp is not null && dtApp.Rows.Count > 0) { 
                    return Json(new
                    {
                        ok = false,
                        message = "Projeto ja existe!"
                    });
                }
                var destPath = mpath("") + "/" + "intranet" + "/" + projeto+"/DashboardWeb";

                if (!Directory.Exists(destPath))
                {
                    CreateDirectory1(destPath);
                }
                var srcPath = mpath("") + "/" + "intranet" + "/" + modulo + "/DashboardWeb";

                CopyDirectory(srcPath, destPath, 0);
                var dashOrdem = mpath("") + "/" + "intranet" + "/" + modulo + "/dashboard_ordem.ini";
                var dashConfig = mpath("") + "/" + "intranet" + "/" + modulo + "/formatacao.ini";
                var dashIni = mpath("") + "/" + "intranet" + "/" + modulo + "/configtimer.ini";
                var dashState = mpath("") + "/" + "intranet" + "/" + modulo + "/stateDashboard.ini";
                

                // The destination formatacoes folder is always created, even when the source
                // module has none to copy.
                if (!System.IO.Directory.Exists(mpath("") + "/" + "intranet" + "/" + projeto + "/formatacoes"))
                {
                    CreateDirectory1(mpath("") + "/" + "intranet" + "/" + projeto + "/formatacoes");
                }
                var srcFormatPath = mpath("") + "/" + "intranet" + "/" + modulo + "/formatacoes";
                if (System.IO.Directory.Exists(srcFormatPath))
                {
                    CopyDirectory(srcFormatPath, mpath("") + "/" + "intranet" + "/" + projeto + "/formatacoes", 0);
                }
                // Copiar ini

                try
                {
                    // Each ini file is copied independently, with overwrite, and errors are
                    // swallowed, so a missing or locked file does not stop the remaining copies.
                    if (System.IO.File.Exists(dashOrdem))
                    {
                        System.IO.File.Copy(dashOrdem, mpath("") + "/" + "intranet" + "/" + projeto + "/" + Path.GetFileName(dashOrdem), true);
                    }

                }
                catch
                {

                }

                try
                {
                    if (System.IO.File.Exists(dashConfig))
                    {
                        System.IO.File.Copy(dashConfig, mpath("") + "/" + "intranet" + "/" + projeto + "/" + Path.GetFileName(dashConfig), true);
                    }

                }
                catch
                {

                }



                try
                {
                    if (System.IO.File.Exists(dashIni))
                    {
                        System.IO.File.Copy(dashIni, mpath("") + "/" + "intranet" + "/" + projeto + "/" + Path.GetFileName(dashIni), true);
                    }

                }
                catch
                {

                }
                try
                {
                    if (System.IO.File.Exists(dashState))
                    {
                        System.IO.File.Copy(dashState, mpath("") + "/" + "intranet" + "/" + projeto + "/" + Path.GetFileName(dashState), true);
                    }

                }
                catch { }

                string projetoModulo = projeto;
                string lempresa = emp;

                string tipoApp = "Intranet";
                try
                {
                    // These folders are named after the source module, not the new project, and a
                    // failure is only reported through respwrite before duplication continues.
                    CreateDirectory1(mpath("") + "/" + tipoApp + "/" + modulo);
                    CreateDirectory1(mpath("") + "/" + tipoApp + "/" + modulo + "/cubos");
                    if (!System.IO.Directory.Exists(mpath("") + "/cockpit\\wincockpit/" + modulo + "/ini"))
                    {
                        CreateDirectory1(mpath("") + "/cockpit\\wincockpit/" + modulo + "/ini");
                    }

                }
                catch (Exception ex1)
                {
                    respwrite("Oscorreu um erro ao renomear pasta.. " + ex1.Message, false);
                }

                string sSqlRenomeia = "";
                string erroDuplicacao;
                //' Duplicar Aplicativo
                sSqlRenomeia = "DROP TABLE IF EXISTS temporary_table;" +
                "CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM aplicativos WHERE modulo='" + modulo?.Replace("'", "''") + "' and empresa='" + emp?.Replace("'", "''") + "';";

                sSqlRenomeia = sSqlRenomeia + "UPDATE temporary_table SET empresa='" + emp?.Replace("'", "''") + "', modulo='" + projetoModulo?.Replace("'", "''") + "';";
                sSqlRenomeia = sSqlRenomeia + "INSERT INTO aplicativos SELECT * FROM temporary_table";
                // The script copies the source module's rows into a temporary table, rewrites
                // empresa and modulo to the new project, and inserts them back, so every other
                // column keeps the source values. ExecutaSQLScalar returns the error text, and any
                // non-empty value aborts with a message.
                erroDuplicacao = ExecutaSQLScalar(sSqlRenomeia, fconexaoap(), "sqlite"); // Provider
                if (erroDuplicacao != "")
                {
                    return Json(new { ok = false, message = "Erro ao duplicar: " + erroDuplicacao });

                }

                //' Duplicar Dicionario
                sSqlRenomeia = "DROP TABLE IF EXISTS temporary_table;" +
                "CREATE TEMPORARY TABLE temporary_table AS SELECT * FROM dicionario WHERE modulo='" + modulo?.Replace("'", "''") + "' and empresa='" + emp?.Replace("'", "''") + "';";
                sSqlRenomeia = sSqlRenomeia + "UPDATE temporary_table SET empresa='" + emp?.Replace("'", "''") + "', modulo='" + projetoModulo?.Replace("'", "''") + "';";
                sSqlRenomeia = sSqlRenomeia + "INSERT INTO dicionario SELECT * FROM temporary_table";
                // The dictionary rows use the same temporary-table script on the dictionary
                // connection, and only after the aplicativos step succeeded.
                erroDuplicacao = ExecutaSQLScalar(sSqlRenomeia, fconexaodic(), "sqlite"); // Provider
                if (erroDuplicacao != "")
                {
                    return Json(new { ok = false , message = "Erro ao duplicar dicionário: " + erroDuplicacao });

                }

                return Json(new
                {
                    ok = true,
                    message = "Duplicação realizada com sucesso na pasta!",
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    ok = false,
                    message = "Houve um erro e não foi possível realizar a cópia: " + ex.Message
                });
            }
        }



    }
}
