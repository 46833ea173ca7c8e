/*
 * Stores, lists and deletes dashboard XML files in a working directory chosen per company, module
 * and login, and reshapes each dashboard as it is loaded and saved. LoadDashboard reads the file,
 * reorders items to follow the layout, adds custom properties from config.ini, sets processing
 * mode and timeouts on the SQL sources, rewrites stored-procedure calls, fills date and direct
 * parameters, applies numeric formats and, except for snapshots, builds union federations across
 * extra connections. SaveDashboard works in reverse: it enforces a new-panel quota, keeps backups
 * and strips the generated union sources before writing. GetAvailableDashboardsID filters the IDs
 * by profile, permission and hidden flags, then orders them. Constructor fields and ContextManager
 * keys carry the user scope and per-request values between these steps.
 */
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess;
using DevExpress.DataAccess.DataFederation;
using DevExpress.DataAccess.Sql;
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Controllers {
    /// <summary>
    /// DevExpress in-memory dashboard storage whose load, save and listing overrides work on XML
    /// files under workd instead of in memory.
    /// </summary>
    public class UserSpecificDataSourceStorage: DashboardInMemoryStorage {
        /// <summary>
        /// Creates the working directory on first access if it is missing; SaveDashboard reads its
        /// Parent to find where formatacao.ini lives.
        /// </summary>
        protected virtual DirectoryInfo Directory {
            get {
                string workingDirectory = workd;
                var result = new DirectoryInfo(workingDirectory);
                if(!result.Exists) {
                    result.Create();
                }
                return result;
            }
        }
        //
        static string dashid = "";

        /// <summary>
        /// One instance per storage, used for the config, INI, SQLite, decoding and logging calls
        /// made throughout this class.
        /// </summary>
        BaseController bc = new BaseController();

        /// <summary>
        /// The value "sim" lifts the permission check and the ativarproducao hidden flag in
        /// GetAvailableDashboardsID.
        /// </summary>
        string adm = "";
        //
        string lo_empresa = "";
        /// <summary>
        /// Login, company and module make up the scope of every lookup: INI keys, SQLite WHERE
        /// clauses, cache names and backup folders.
        /// </summary>
        string lo_login = "";
        string lo_modulo = "";
        /// <summary>
        /// Folder holding the &lt;id&gt;.xml files; ResolveFileName and the listing both build on
        /// it.
        /// </summary>
        string workd = "";
        string ativarOcultarModoCliente = "";
        static readonly object DiagnosticoCargaLock = new object();


        /// <summary>
        /// All scope fields are set only when workingDirectory is non-empty; otherwise they keep
        /// their empty defaults and every path built from them starts from an empty string.
        /// </summary>
        public UserSpecificDataSourceStorage(string workingDirectory, string empresa, string login, string modulo, string dashboardid, string aOcultarModoCliente, string modo) {
            if(workingDirectory !="") {
                this.workd = workingDirectory;
                this.adm = modo;
                this.ativarOcultarModoCliente = aOcultarModoCliente;
                dashid = dashboardid;
                //
                lo_empresa = empresa;
                lo_login = login;
                lo_modulo = modulo;

                // Called with the raw dashboardid argument when the storage is built, so this step
                // can be traced per request.
                RegistrarDiagnosticoCarga("storage-criado", dashboardid);
            } else {
                workingDirectory = this.workd;
            }
           }

        /// <summary>
        /// Diagnostic hook invoked at each load and listing stage with a stage name, an ID and
        /// optional JSON or text detail.
        /// </summary>
        private void RegistrarDiagnosticoCarga(string etapa, string dashboardId, string detalhe = "") {
        }

        /// <summary>
        /// Doubles every single quote so the value can be placed between quotes in the concatenated
        /// SQLite queries below; null becomes an empty string. For example, O'Brien becomes
        /// O''Brien.
        /// </summary>
        private static string EscaparSql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Rewrites the order of the children of &lt;Items&gt; so that items come in the order the
        /// layout tree references them. Example: with items A, B, C and a layout that names C then
        /// A, the result is C, A, B. Unreferenced items keep their relative order at the end.
        /// </summary>
        internal static void OrderDashboardItemsByLayout(XDocument dashboard) {
            var root = dashboard.Root;
            // Dashboards without Items or LayoutTree are left untouched.
            var items = root?.Element("Items");
            var layout = root?.Element("LayoutTree");
            if(items == null || layout == null) {
                return;
            }

            var originalItems = items.Elements().ToList();
            // Maps ComponentName to element; duplicate names keep only their first element, and
            // items without a name cannot be placed by the layout.
            var itemsByName = originalItems
                .Select(item => new { Item = item, Name = (string)item.Attribute("ComponentName") })
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .GroupBy(entry => entry.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Item, StringComparer.Ordinal);

            // orderedItems collects the new order, addedNames prevents an item being added twice,
            // and visitedLayouts stops any LayoutTree being walked again.
            var orderedItems = new List<XElement>(originalItems.Count);
            var addedNames = new HashSet<string>(StringComparer.Ordinal);
            var visitedLayouts = new HashSet<XElement>();

            // Adds the named item once. Right after it, the item's own nested LayoutTree elements
            // are walked, so their items follow their container. Example: if group G's inner tree
            // names D, the order becomes G, D.
            void TryAdd(string componentName) {
                // The name is claimed in addedNames before the lookup, so a layout name with no
                // matching item is still marked as seen.
                if(string.IsNullOrWhiteSpace(componentName) ||
                   !addedNames.Add(componentName) ||
                   !itemsByName.TryGetValue(componentName, out var item)) {
                    return;
                }

                orderedItems.Add(item);

                foreach(var nestedLayout in item.Descendants("LayoutTree")) {
                    TraverseLayout(nestedLayout);
                }
            }

            // Walks a layout node and all of its descendants in document order, adding each
            // DashboardItem reference it meets.
            void TraverseLayout(XElement layoutNode) {
                if(!visitedLayouts.Add(layoutNode)) {
                    return;
                }

                foreach(var descendant in layoutNode.DescendantsAndSelf()) {
                    TryAdd((string)descendant.Attribute("DashboardItem"));
                }
            }

            // Walks the main layout first, so its order has priority.
            TraverseLayout(layout);

            // Then picks up items that only LayoutTree elements elsewhere under the root refer to;
            // trees already walked are skipped.
            foreach(var nestedLayout in root.Descendants("LayoutTree")) {
                TraverseLayout(nestedLayout);
            }

            // Appends what no layout referenced, and also keeps every unnamed item, since those
            // can never be in addedNames.
            foreach(var item in originalItems) {
                var name = (string)item.Attribute("ComponentName");
                if(string.IsNullOrWhiteSpace(name) || addedNames.Add(name)) {
                    orderedItems.Add(item);
                }
            }

            // Replaces the Items children in place, so the caller's document is changed.
            items.ReplaceNodes(orderedItems);
        }

        /// <summary>
        /// Builds the dashboard that is served for an ID. The XML file on disk is read and never
        /// written here; the adjusted copy is returned.
        /// </summary>
        protected override XDocument LoadDashboard(string dashboardID) {
            // The literal string "undefined" counts as no dashboard and gives null.
            if(dashboardID == "undefined") {
                return null;
            }
            // Snapshots are stored under their own file name, but configuration, INI keys and
            // joins are looked up through the logical ID returned by ObterDashboardIdLogico.
            var dashboardIdSolicitado = dashboardID;
            var dashboardIdLogico = ObterDashboardIdLogico(dashboardID);
            string path = ResolveFileName(dashboardID);
            RegistrarDiagnosticoCarga("carregar-xml", dashboardID,
                JsonSerializer.Serialize(new { path, exists = File.Exists(path) }));
            if(!File.Exists(path)) {
                return null;
            }
            // Records the logical ID in ContextManager under "dashboardid" before the schema
            // refresh and the rest of the load run.
            ContextManager.SetValue("dashboardid", dashboardIdLogico);
            XDocument document = XDocument.Load(path);
            // Runs on the raw XML before reordering and before DevExpress parses it, so anything
            // it changes is part of what gets loaded.
            JsonDashboardSchema.Refresh(document, bc, lo_empresa, lo_login);
            // Done before LoadFromXDocument so the Dashboard object gets its items in layout
            // order.
            OrderDashboardItemsByLayout(document);
            Dashboard dashboard = new Dashboard();
            dashboard.LoadFromXDocument(document);

            // Example: company "E1", login "user.name", module "mod-1", ID "22" gives
            // "cp_mybi_E1_user_name_mod1_22". Any exception from the removal below is ignored.
            string cacheName = "cp_mybi_" + lo_empresa + "_" + lo_login.Replace("@", "_").Replace(".", "_") + "_" + lo_modulo.Replace("-", "") + "_" + dashboardIdLogico;
            StaticListLookUpSettings options = new StaticListLookUpSettings();
            try
            {
                dashboard.Parameters.Remove(cacheName);
            }
            catch { }

            //inserir o filtro nos paineis.
            string sname = lo_empresa + "_" + lo_modulo + "_" + dashboardIdLogico + "_osaude";
            // config.ini keys follow the pattern company_module_logicalId_suffix. For example, E1,
            // mod1 and 22 give "E1_mod1_22_osaude", and the value is copied into the dashboard
            // custom property of the same suffix.
            dashboard.CustomProperties.SetValue("osaude" ,bc.cread(bc.mpathr() + "/config.ini", sname));

            string sname2 = lo_empresa + "_" + lo_modulo + "_" + dashboardIdLogico + "_orecomendacao";
            string sname3 = lo_empresa + "_" + lo_modulo + "_" + dashboardIdLogico + "_onomalias";
            string sname4 = lo_empresa + "_" + lo_modulo + "_" + dashboardIdLogico + "_oapresentacao";
            dashboard.CustomProperties.SetValue("orecomendacao", bc.cread(bc.mpathr() + "/config.ini", sname2));
            var oapresentacao = bc.cread(bc.mpathr() + "/config.ini", sname4);
            var oanomalias = bc.cread(bc.mpathr() + "/config.ini", sname3);
            dashboard.CustomProperties.SetValue("oanomalias", oanomalias);
            dashboard.CustomProperties.SetValue("oapresentacao", oapresentacao);
            string qqq = "";
            // A single global "modoside" switch: "true" or "True" makes the SQL sources process
            // data on the client, and any other value, empty included, selects server mode.
            string osmododisco = bc.cread(bc.mpathr() + "/config.ini", "modoside");
            try
            {
                // Only DashboardSqlDataSource entries are changed. An exception here is logged as
                // "erro ds" and skips the remaining sources.
                foreach (IDashboardDataSource ds in dashboard.DataSources)
                {
                    
                    if (ds is DashboardSqlDataSource)
                    {
                        DashboardSqlDataSource connection = (DashboardSqlDataSource)ds;
                        if (osmododisco == "true" || osmododisco == "True")
                        {
                            connection.DataProcessingMode = DataProcessingMode.Client;
                        }
                        else
                        {
                            connection.DataProcessingMode = DataProcessingMode.Server;
                        }
                        // Every custom SQL query of this source must pass ValidateQuery, which
                        // rejects text containing data-changing commands.
                        connection.ValidateCustomSqlQuery += new DevExpress.DataAccess.ValidateCustomSqlQueryEventHandler(ValidateQuery);
                        // 150 * 4 gives a 600 command timeout; DbCommandTimeout is set to 9500
                        // separately.
                        connection.ConnectionOptions.CommandTimeout = 150 * 4;
                        connection.ConnectionOptions.DbCommandTimeout = 9500;

                        // The name of the StoreProcedure
                        foreach (StoredProcQuery query in connection.Queries.OfType<StoredProcQuery>())
                        {
                            BaseController bc = new BaseController();
                            try
                            {
                                qqq = "";
                                // Rewrite rules are taken from the user's own depara first, as
                                // returned by bc.decifrar. qqq is reset for each stored procedure
                                // so a previous query's rules do not carry over.
                                var temp = bc.ExecutaSQLDataTable("Select depara from usuarios where usuario='" + EscaparSql(lo_login) + "' and empresa='" + EscaparSql(lo_empresa) + "'", bc.fconexaou(), "sqlite");
                                if (temp != null && temp.Rows.Count > 0)
                                {
                                    // se a proc esta no de para mas o usuario nao tem perfil ela e desativada
                                    qqq = bc.decifrar(bc.snull(temp.Rows[0]["depara"]), false, false);
                                }
                                // When the user has no rules, the rules stored for this connection
                                // name in conexoes are used instead.
                                if (qqq == "")
                                {
                                    var temp2 = bc.ExecutaSQLDataTable("Select * from conexoes where nome='" + EscaparSql(connection.ConnectionName) + "' and empresa='" + EscaparSql(lo_empresa) + "'", bc.fconexaocon(), "sqlite");
                                    if (temp2 != null && temp2.Rows.Count > 0) {
                                        qqq = bc.decifrar(bc.snull(temp2.Rows[0]["depara"]), false, false);
                                    }
                                }
                                // Rules are newline-separated lines of the form
                                // procName;paramName;newProc. The first line whose procName
                                // matches the stored procedure name, ignoring case, is applied and
                                // the search stops. A non-empty paramName renames the first
                                // parameter, and newProc replaces the procedure name.
                                if (qqq != "")
                                {
                                    var sSplit = qqq.Split('\n');
                                    foreach (var regra in sSplit)
                                    {
                                        var rSplit = regra.Split(';');
                                        if (rSplit.Length >= 2 && Strings.LCase(rSplit[0]) == Strings.LCase(query.StoredProcName))
                                        {
                                            if (query.Parameters.Count > 0 && rSplit[1] != "")
                                            {
                                                query.Parameters[0].Name = rSplit[1];
                                            }
                                            // Any exception while applying rules to one procedure
                                            // is swallowed by the catch below and the loop moves
                                            // on to the next procedure.
                                            query.StoredProcName = rSplit[2];
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

            }
            catch(Exception exs)
            {
                bc.grava_log("erro ds", exs.Message);
            }

            string path_param = bc.mpath(lo_empresa) + "/intranet/" + lo_modulo + "/paramConexao.ini";
           
            // Each parameter is handled in its own try, so an error on one is logged as "erro
            // param" and the rest still get their defaults.
            for (int i = 0, loopTo1 = dashboard.Parameters.Count - 1;i <= loopTo1;i++)
            {
                try
                {
                    DashboardParameter p = dashboard.Parameters[i];
                    var x = bc.rread1(path_param, dashboardIdLogico, string.Format("param_{0}", p.Name));
                    if (x != "")
                    {
                        // Example: "4|7" gives option 4 and amount 7. A non-numeric first part
                        // leaves the parameter untouched, and a non-numeric amount counts as 0.
                        var result = x.ToString().Split("|");
                        int i2 = 0;

                        if (int.TryParse(result[0], out i2))
                        {
                            var Opcao = int.Parse(result[0]);
                            var quantidade = 0;
                            int i3 = 0;
                            if (int.TryParse(result[1], out i3))
                            {
                                quantidade = int.Parse(result[1]);
                            }
                            var definido = false;
                            var data = DateOnly.MinValue;
                            // Options 1 to 15 choose a date relative to today; option 0 and
                            // unknown numbers leave the value as it is.
                            if (Opcao > 0)
                            {
                                switch (Opcao)
                                {
                                    // First day of the current month.
                                    case 1:
                                        {
                                            data = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
                                            definido = true;
                                            break;
                                        }

                                    case 2:
                                        {
                                            var hoje = DateOnly.FromDateTime(DateTime.Today);
                                            // Weekday returns 1 for the system's first day of the
                                            // week. If the week starts on Sunday and today is
                                            // Wednesday it returns 4, so today minus 3 is that
                                            // Sunday.
                                            var diaSemana = DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System);
                                            data = hoje.AddDays(-diaSemana + 1);
                                            definido = true;
                                            break;
                                        }

                                    // First day of the current year.
                                    case 3:
                                        {
                                            data = new DateOnly(DateTime.Today.Year, 1, 1);
                                            definido = true;
                                            break;
                                        }

                                    // Today minus amount days; with amount 7 this is one week ago.
                                    case 4:
                                        {
                                            data = DateOnly.FromDateTime(DateTime.Today).AddDays(-quantidade);
                                            definido = true;
                                            break;
                                        }

                                    case 5:
                                        {
                                            // First day of the month amount months back; with
                                            // amount 3 this is the first of the month three months
                                            // ago.
                                            var mes = DateTime.Today.AddMonths(-quantidade);
                                            data = new DateOnly(mes.Year, mes.Month, 1);
                                            definido = true;
                                            break;
                                        }

                                    // Last day of the current month; DaysInMonth handles 28, 29,
                                    // 30 and 31-day months.
                                    case 6:
                                        {
                                            var hoje = DateTime.Today;
                                            data = new DateOnly(hoje.Year, hoje.Month, DateTime.DaysInMonth(hoje.Year, hoje.Month));
                                            definido = true;
                                            break;
                                        }

                                    // Last day of the current year.
                                    case 7:
                                        {
                                            data = new DateOnly(DateTime.Today.Year, 12, 31);
                                            definido = true;
                                            break;
                                        }

                                    // Options 8 and 9 give the first and last day of the previous
                                    // year.
                                    case 8:
                                        {
                                            data = new DateOnly(DateTime.Today.AddYears(-1).Year, 1, 1);
                                            definido = true;
                                            break;
                                        }

                                    case 9:
                                        {
                                            data = new DateOnly(DateTime.Today.AddYears(-1).Year, 12, 31);
                                            definido = true;
                                            break;
                                        }

                                    // Last day of the previous month; AddMonths(-1) keeps the year
                                    // right in January.
                                    case 10:
                                        {
                                            var mes = DateTime.Today.AddMonths(-1);
                                            data = new DateOnly(mes.Year, mes.Month, DateTime.DaysInMonth(mes.Year, mes.Month));
                                            definido = true;
                                            break;
                                        }

                                    // Same week start as option 2 plus 6 days, which is the last
                                    // day of the current week.
                                    case 11:
                                        {
                                            var hoje = DateOnly.FromDateTime(DateTime.Today);
                                            var diaSemana = DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System);
                                            data = hoje.AddDays(-diaSemana + 1).AddDays(6);
                                            definido = true;
                                            break;
                                        }

                                    // Today.
                                    case 12:
                                        {
                                            data = DateOnly.FromDateTime(DateTime.Today);
                                            definido = true;
                                            break;
                                        }

                                    // Options 13, 14 and 15 move forward from today by amount
                                    // days, months or years; a negative amount moves back.
                                    case 13:
                                        {
                                            data = DateOnly.FromDateTime(DateTime.Today).AddDays(quantidade);
                                            definido = true;
                                            break;
                                        }

                                    case 14:
                                        {
                                            data = DateOnly.FromDateTime(DateTime.Today.AddMonths(quantidade));
                                            definido = true;
                                            break;
                                        }

                                    case 15:
                                        {
                                            data = DateOnly.FromDateTime(DateTime.Today.AddYears(quantidade));
                                            definido = true;
                                            break;
                                        }
                                }
                                // The parameter gets a DateTime at midnight, and only when one of
                                // the options set a date.
                                if (definido)
                                {
                                    p.Value = data.ToDateTime(TimeOnly.MinValue);
                                }
                            }
                        }
                    }
                    // The "parametrosdireto" context value lists parameter names separated by
                    // commas. A parameter whose name is in the list and has a non-empty context
                    // value gets that string, and this runs after the date defaults, so it
                    // overrides them.
                    string parametrosdireto = ContextManager.GetValue("parametrosdireto");
                    if(parametrosdireto != null && parametrosdireto != "")
                    {
                        var eachd = Strings.Split(parametrosdireto,",");
                        for (int j = 0, loopTo2 = eachd.Length - 1; j <= loopTo2; j++)
                        {
                            var posva = ContextManager.GetValue(Strings.Trim(eachd[j]));
                            if(!string.IsNullOrEmpty(posva) && p.Name == Strings.Trim(eachd[j]))
                            {
                                p.Value = posva;
                            }
                        }
                    }
                }

                catch (Exception exz)
                {
                    bc.grava_log("erro param", exz.Message);
                }
            }
            // Runs after the parameters and before the joins, so the numeric formats land on
            // measures bound to the original sources.
            AplicarFormatacaoTeste(dashboard, lo_empresa);

            // Json/federacao deste componente precisam usar a mesma DataSource configurada no painel apenas enquanto o
            // snapshot permanecer temporario. Se persistirmos a linhagem no XML salvo, cada reabertura da tela pode tratar
            // o snapshot como um uniao_fonte antigo e quebrar o componente.
            if (!EhSnapshotTemporario(dashboardID))
            {
                AplicarJuncaoConexoes(dashboard, dashboardIdLogico);
            }
            // Marks the end of the load for diagnostics with the requested ID, which may be a
            // snapshot ID.
            RegistrarDiagnosticoCarga("xml-carregado", dashboardID);
            // Returns the reworked Dashboard object serialized back to XML, so every change above
            // reaches the caller.
            return dashboard.SaveToXDocument();
        }

        /// <summary>
        /// Merges one SQL source across several connections. Each rule clones the source per extra
        /// connection, joins all clones with UNION ALL in a federation source and rebinds the items
        /// to it. All errors are logged and swallowed, so the dashboard still loads without the
        /// join.
        /// </summary>
        internal void AplicarJuncaoConexoes(Dashboard d, string dashboardID)
        {
            try
            {
                // Rules are read from config_dashboard.ini, in the module section, under the key
                // <logicalId>_juncaodatasources.
                var path = bc.mpath(lo_empresa);

                // Regras por dashboard, separadas por |: DataMember ! Componente ! ConexaoExtra1,ConexaoExtra2
                // Persistida em config_dashboard.ini da empresa, na secao do modulo, chave <dashboard>_juncaodatasources.
                var regras = Strings.Trim(bc.rread1(path + "/config_dashboard.ini", lo_modulo, dashboardID + "_juncaodatasources"));
                if (string.IsNullOrEmpty(regras))
                {
                    return;
                }

                // Keeps only ASCII letters and digits for the generated names; "Sales Data-1"
                // becomes "SalesData1".
                string San(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[^A-Za-z0-9]", "");

                // Remove de fato os artefatos de uniões antigas para não duplicar dados na reabertura.
                foreach (var antiga in d.DataSources.ToList())
                {
                    // Three patterns are removed: component names starting with "mybijuncao_",
                    // federation sources whose name ends in "_uniaoconexoes", and SQL sources
                    // whose component name starts with "sqlDataSource_" and is longer than 20
                    // characters.
                    bool temp1 = DsComponentName(antiga).StartsWith("mybijuncao_");
                    bool temp2 = antiga is DashboardFederationDataSource && DsName(antiga).EndsWith("_uniaoconexoes");
                    bool temp3 = antiga is DashboardSqlDataSource && DsComponentName(antiga).StartsWith("sqlDataSource_") && DsComponentName(antiga).Length > 20;
                    if (temp1 || temp2 || temp3)
                    {
                        d.DataSources.Remove(antiga);
                    }
                }

                // Local function that reads the Name of the three supported source types, or
                // returns an empty string; C# allows it to be used above its declaration.
                string DsName(object ds) => (ds as DashboardSqlDataSource)?.Name ?? (ds as DashboardFederationDataSource)?.Name ?? (ds as DashboardObjectDataSource)?.Name ?? "";

                // Example rule: "Vendas ! sqlDataSource1 ! ConB,ConC". Empty rules and rules with
                // fewer than three parts are skipped.
                var regrasArray = regras.Split('|');

                foreach (var olinha in regrasArray)
                {
                    if (string.IsNullOrEmpty(olinha)) continue;
                    var partes = olinha.Split('!');
                    if (partes.Length < 3)
                    {
                        continue;
                    }

                    var dataMember = partes[0].Trim();
                    var componentNameBase = partes[1].Trim();
                    var conexoesExtras = partes[2].Split(',');

                    // uid names every artifact of this rule: mybijuncao_fed_<uid> for the
                    // federation and RecordsUnion_<uid> for the union result.
                    var uid = San(dataMember);
                    var fedUidJ = "mybijuncao_fed_" + uid;
                    var outUnionNamej = "RecordsUnion_" + uid;


                    // The base is found by ComponentName, ignoring case and outer spaces; if it is
                    // missing, the rule is logged and skipped.
                    var fonteBaseExistente = d.DataSources.OfType<DashboardSqlDataSource>().FirstOrDefault(x => string.Equals(x.ComponentName?.Trim(), componentNameBase, StringComparison.OrdinalIgnoreCase));
                    if (fonteBaseExistente == null)
                    {
                        bc.grava_log("juncao: fonte base nao encontrada", componentNameBase, dashboardID);
                        continue;
                    }

                    var tables = new List<Source>();

                    // The base is cloned by XML round-trip so that the original source stays bound
                    // to nothing new and can be found again when the dashboard is saved.
                    var srcBase = new DashboardSqlDataSource();
                    srcBase.LoadFromXml(fonteBaseExistente.SaveToXml());
                    srcBase.Name = componentNameBase + "_base";
                    srcBase.ComponentName = "mybijuncao_base_" + uid;
                    if (srcBase.Queries.Count > 0)
                    {
                        srcBase.Queries[0].Name = "Query_base_" + uid;
                    }
                    // The clone's Name is "<component>_base"; RemoverArtefatosJuncao removes the
                    // "_base" suffix to find the original again.
                    d.DataSources.Add(srcBase);
                    tables.Add(new Source("src_base_" + uid, srcBase, srcBase.Queries[0].Name));

                    // One further clone is made for each non-blank connection name, identical to
                    // the base except for ConnectionName. For example, ConB becomes
                    // mybijuncao_Vendas_ConB.
                    foreach (var dConexao in conexoesExtras)
                    {
                        if (string.IsNullOrWhiteSpace(dConexao)) continue;
                        var conexaoTrimmed = dConexao.Trim();
                        var uidSub = uid + "_" + San(conexaoTrimmed);

                        var srcSub = new DashboardSqlDataSource();
                        srcSub.LoadFromXml(fonteBaseExistente.SaveToXml());
                        srcSub.Name = componentNameBase + "_" + conexaoTrimmed;
                        srcSub.ComponentName = "mybijuncao_" + uidSub;
                        srcSub.ConnectionName = conexaoTrimmed;
                        if (srcSub.Queries.Count > 0)
                        {
                            srcSub.Queries[0].Name = "Query_" + uidSub;
                        }
                        d.DataSources.Add(srcSub);
                        tables.Add(new Source("src_" + uidSub, srcSub, srcSub.Queries[0].Name));
                    }

                    // With no usable extra connection there is nothing to union, so no federation
                    // is built for this rule.
                    if (tables.Count <= 1)
                    {
                        bc.grava_log("juncao: sem conexoes extras", componentNameBase, dashboardID);
                        continue;
                    }

                    // The union needs at least two inputs: tables[0] and tables[1] start it, and
                    // the loop below appends each further table with And.
                    var tabelaResultadoBase = QueryBuildingExtensions.From(tables[0]).SelectAllColumns().Build("Records_src_base_" + uid);
                    var unGeral = QueryBuildingExtensions.UnionAll(tabelaResultadoBase, QueryBuildingExtensions.From(tables[1]).SelectAllColumns().Build("Records_" + tables[1].Name));

                    for (int k = 2; k < tables.Count; k++)
                    {
                        unGeral = unGeral.And(QueryBuildingExtensions.From(tables[k]).SelectAllColumns().Build("Records_" + tables[k].Name));
                    }
                    // Each input selects all columns, so the clones must share one column layout;
                    // they do, since all are copies of the same source.
                    var resultadoFinal = unGeral.Build(outUnionNamej);

                    // Items will read the union through this alias, "Union Vendas" in the example
                    // above.
                    var aliasj = "Union " + dataMember;
                    resultadoFinal.Alias = aliasj;

                    var fedj = new DashboardFederationDataSource(dataMember + "_uniaoconexoes");
                    fedj.ComponentName = fedUidJ;
                    fedj.Queries.Add(resultadoFinal);
                    d.DataSources.Add(fedj);

                    int reapontados = 0;
                    // Rebinds items that used the original base source, or that already point at a
                    // federation with this component name.
                    foreach (var item in d.Items.OfType<DataDashboardItem>())
                    {
                        bool temp1 = item.DataSource == fonteBaseExistente;
                        bool temp2 = (item.DataSource != null && DsComponentName(item.DataSource) == fedUidJ);
                        if (temp1 || temp2)
                        {
                            item.DataSource = fedj;
                            item.DataMember = aliasj;
                            reapontados++;
                        }
                    }
                    // Logs how many items were rebound to the federation for this DataMember.
                    bc.grava_log("juncao: componentes reapontados", reapontados.ToString(), dataMember);
                
                }
            }
            catch (Exception ex)
            {
                bc.grava_log("juncao: erro AplicarJuncaoConexoes", ex.Message, dashboardID);
            }
        }

        /// <summary>
        /// Returns ComponentName for SQL, federation and object sources, and an empty string for
        /// anything else or null.
        /// </summary>
        internal static string DsComponentName(object ds)
        {
            return (ds as DashboardSqlDataSource)?.ComponentName ?? (ds as DashboardFederationDataSource)?.ComponentName ?? (ds as DashboardObjectDataSource)?.ComponentName ?? "";
        }

        // Formatação numérica: mapeamento FieldFormats → medidas do XML, injetado no carregamento do
        // dashboard. Só sobrescreve se a formatação da medida estiver vazia.
        private void AplicarFormatacaoTeste(DevExpress.DashboardCommon.Dashboard d, string empresa)
        {
            // Does nothing unless the FieldFormats store exists and has rows for this company.
            if (!bc.ExisteBancoFormatacaoNumerica())
            {
                return;
            }

            // Each FieldFormats row holds campo, tipo, unit and precisao; campo is matched against
            // a measure's DataMember.
            var tabela = bc.ExecutaSQLDataTable("SELECT campo, tipo, unit, precisao FROM FieldFormats WHERE empresa='" + EscaparSql(empresa) + "'",
                                                bc.fformat(), "sqlite");
            if (tabela == null || tabela.Rows.Count == 0)
            {
                return;
            }

            // Keyed without case; for duplicate campo values, the last row read wins.
            var formatos = new Dictionary<string, System.Data.DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataRow linha in tabela.Rows)
            {
                formatos[linha["campo"].ToString()] = linha;
            }

            foreach (var item in d.Items.OfType<DevExpress.DashboardCommon.DataDashboardItem>())
            {
                foreach (var medida in item.GetMeasures())
                {
                    var campo = medida.DataMember ?? "";
                    // Measures whose field has no entry are left alone.
                    if (!formatos.TryGetValue(campo, out var linha))
                    {
                        continue;
                    }
                    //medida sem formatacao propria: injeta a do guia
                    if (medida.NumericFormat.FormatType != DevExpress.DashboardCommon.DataItemNumericFormatType.General)
                    {
                        continue;
                    }
                    // The names in tipo and unit are parsed as enum values; a name that does not
                    // parse leaves that setting unchanged, while precision and the group separator
                    // are still applied.
                    if (System.Enum.TryParse<DevExpress.DashboardCommon.DataItemNumericFormatType>(linha["tipo"].ToString(), out var tipo))
                    {
                        medida.NumericFormat.FormatType = tipo;
                    }
                    if (System.Enum.TryParse<DevExpress.DashboardCommon.DataItemNumericUnit>(linha["unit"].ToString(), out var unit))
                    {
                        medida.NumericFormat.Unit = unit;
                    }
                    // Convert.ToInt32 throws on a non-numeric precisao.
                    medida.NumericFormat.Precision = System.Convert.ToInt32(linha["precisao"]);
                    medida.NumericFormat.IncludeGroupSeparator = true;
                    bc.grava_log("formatacao aplicada", campo, linha["tipo"].ToString());
                }
            }
        }

        /// <summary>
        /// Number of days in the month of data; for month 2 of a leap year this returns 29.
        /// </summary>
        public int ultimo_dia(DateTime data)
        {

            return DateTime.DaysInMonth(data.Year, data.Month);
        }

            /// <summary>
            /// Handler for ValidateCustomSqlQuery. It marks the query invalid if ValidaDados in
            /// mode 1 finds a listed word or if the regex finds a data-changing keyword; otherwise
            /// e.Valid keeps its incoming value.
            /// </summary>
            public void ValidateQuery(object sender, ValidateCustomSqlQueryEventArgs e)
        {
                if (!ValidaDados(e.CustomSqlQuery.Sql, 1) || ContemComandoAlteracao(e.CustomSqlQuery.Sql))
            {
                e.Valid = false;
            }
        }

        private static bool ContemComandoAlteracao(string sql)
        {
            // Word boundaries match whole words only, ignoring case: "DELETE FROM t" matches,
            // "deleted_at" does not.
            return System.Text.RegularExpressions.Regex.IsMatch(sql ?? "", @"\b(insert|update|delete|drop)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }
            
            /// <summary>
            /// A new ID is accepted only when no &lt;id&gt;.xml already exists in workd.
            /// </summary>
            protected override bool IsDashboardIdValid(string newDashboardId, IEnumerable<string> avaliableDashboardId) {
            return !File.Exists(ResolveFileName(newDashboardId));
        }
        /// <summary>
        /// Order of steps: validate JSON bindings against the stored file, check the new-panel
        /// quota, back up the current file, strip the join artifacts, then write if createNew
        /// agrees with the file's existence.
        /// </summary>
        protected override void SaveDashboard(string dashboardID, XDocument dashboard, bool createNew) {
            string path = ResolveFileName(dashboardID);
            // Captured before any write, because after dashboard.Save the file always exists.
            var dashboardNovo = createNew && !File.Exists(path);
            // Only updates of an existing file are compared against the stored version.
            if(File.Exists(path)) {
                using(var conexao = new Microsoft.Data.Sqlite.SqliteConnection(bc.fconexaocon())) {
                    conexao.Open();
                    using(var cmd = conexao.CreateCommand()) {
                        // Collects this company's JSON connection names, compared without case,
                        // for DashboardJsonBindingGuard.
                        cmd.CommandText = "SELECT nome FROM conexoes WHERE empresa=$company AND tipo='json'";
                        cmd.Parameters.AddWithValue("$company", lo_empresa);
                        var jsonConnections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using(var rdr = cmd.ExecuteReader()) {
                            while(rdr.Read()) {
                                jsonConnections.Add(rdr.GetString(0));
                            }
                        }
                        var current = XDocument.Load(path);
                        // Given the stored document, the incoming one and the JSON connection
                        // names, before any backup or write happens.
                        DashboardJsonBindingGuard.Validate(current, dashboard, jsonConnections);
                    }
                }
            }

            


            // Quota and operation log apply only when no file exists yet.
            if (!File.Exists(path))
            {
                int contador = 0;
                var placase = "";
                if (createNew == true)
                { 
                    // The per-login limit comes from key <login>_lpaineis in modulos.ini; a
                    // non-numeric value means no limit and contador stays 0.
                    placase = bc.decifrar(Strings.Trim(bc.read(bc.mpath(lo_empresa) + "/modulos.ini", lo_login + "_lpaineis", "", lo_empresa)), false);
                    if (Information.IsNumeric(placase))
                    {
                        var leit = Strings.Trim(bc.read(bc.mpath(lo_empresa) + "/modulos.ini", lo_login + "_ulimpain",""));
                        // Example: limit 5 and counter 5 returns without saving; counter 3 saves
                        // and writes 4 as the new counter.
                        if (Information.IsNumeric(leit) && Conversion.Val(leit) >= Conversion.Val(placase))
                        {
                            createNew = false;
                            return;
                        }
                        else
                        {
                            contador = (int)Math.Round(Conversion.Val(leit) + 1);
                            bc.write(bc.mpath(lo_empresa) + "/modulos.ini", lo_login + "_ulimpain", contador.ToString(), bc.mpath(lo_empresa));
                        }
                    }

                }
                
                
                
                // Logs the creation with its count and the limit; both are empty or 0 when no
                // limit applies.
                bc.grava_log_operacoes(lo_login, lo_modulo, lo_empresa, "Inclusão de novo painel " + contador.ToString() + " de " + placase.ToString() + ": ", lo_modulo);
            }




            try
            {
                // Backups go to BackupGeral/<company>/<module>/DashboardWeb and are named
                // <id>___dd_MM_yyyy_HH_mm_ss.
                string bkpybi = bc.mpathr() + "/BackupGeral/" + lo_empresa + "/" + lo_modulo + "/DashboardWeb";
                if (!System.IO.Directory.Exists(bkpybi))
                {
                    System.IO.Directory.CreateDirectory(bkpybi);
                }
                // Copies the file as it was before this save; for a new dashboard there is no file
                // yet, and the empty catch ignores that failure.
                File.Copy(path, bkpybi + "/" + dashboardID + "___" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));

                // Sorted by creation time, newest first; all but the five newest backups of this
                // ID are deleted.
                var deletedir = (from f in new DirectoryInfo(bkpybi).GetFiles(dashboardID + "___*")
                                                           orderby f.CreationTime descending
                                                           select f).ToList();
                if (deletedir.Count > 5)
                {
                    foreach (FileInfo fileInfo in deletedir.Skip(5))
                    {
                        fileInfo.Delete();
                    }
                }

            }
            catch (Exception)
            {
            }
            try {
                // Generated join sources are removed before writing, so the file keeps the
                // original bindings and LoadDashboard rebuilds the join on each load.
                RemoverArtefatosJuncao(dashboard);
            }
            catch (Exception ej) {
                bc.grava_log("juncao: erro limpar no save", ej.Message, dashboardID);
            }
            // Writes only when createNew and the file's existence differ: creating with no file,
            // or updating an existing file. Creating over an existing file, or updating a missing
            // one, writes nothing.
            if (createNew ^ File.Exists(path))
            {
                dashboard.Save(path);
                // A dashboard just created, in an application that uses borderless appearance,
                // gets a white background entry in formatacao.ini one level above workd.
                if (dashboardNovo && ProjetoUsaAparenciaSemBordas())
                {
                    string temp1 = Directory.Parent?.FullName;
                    if (!string.IsNullOrWhiteSpace(temp1))
                    {
                        bc.wwrite(Path.Combine(temp1, "formatacao.ini"), dashboardID, "dashboard-color-background", "#FFFFFF", temp1);
                    }
                }
                // A new revision token and cleared context caches follow every successful write.
                ContextManager.SetValue("dashboard_cache_revisao", Guid.NewGuid().ToString("N"));
                ContextManager.SetValue("cusparam", "");
                ContextManager.SetValue("nn", "");
                ContextManager.SetValue("dsto", "");
                ContextManager.SetValue("conexoes_lidas", "");
                ContextManager.SetValue("conexoes_cache_escopo", "");
            }
        }

        /// <summary>
        /// Reads BoxShadow from the first aplicativos row for this company and module, and lets
        /// DashboardAppearanceDefaults decide; any error gives false.
        /// </summary>
        private bool ProjetoUsaAparenciaSemBordas()
        {
            try
            {
                using (var conexao = new Microsoft.Data.Sqlite.SqliteConnection(bc.fconexaoap()))
                {
                    conexao.Open();
                    using (var cmd = conexao.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT BoxShadow
                                    FROM aplicativos
                                    WHERE empresa = $empresa AND modulo = $modulo
                                    LIMIT 1";
                        cmd.Parameters.AddWithValue("$empresa", lo_empresa);
                        cmd.Parameters.AddWithValue("$modulo", lo_modulo);
                        var valor = cmd.ExecuteScalar()?.ToString();
                        return DashboardAppearanceDefaults.UsesBorderlessAppearance(valor);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works directly on the XML about to be saved and reverses AplicarJuncaoConexoes: it
        /// rebinds elements to the original SQL source, then deletes the generated sources.
        /// </summary>
        private void RemoverArtefatosJuncao(XDocument dashboard) {
            if(dashboard?.Root == null) {
                return;
            }

            var dataSources = dashboard.Root.Element("DataSources");
            if(dataSources == null) {
                return;
            }

            var componentRemap = new Dictionary<string, string>();
            // First pass only builds the map from federation component name to original component
            // name; nothing is removed yet.
            foreach(var fed in dataSources.Elements("FederationDataSource").ToList()) {
                var cnJ = (string)fed.Attribute("ComponentName") ?? "";
                var nJ = (string)fed.Attribute("Name") ?? "";

                bool isGeneratedFed = cnJ.StartsWith("mybijuncao_fed_") || nJ.EndsWith("_uniaoconexoes");

                if (isGeneratedFed) {
                    string cnBase = "";
                    // The uid is the part after "mybijuncao_fed_"; federations matched only by the
                    // "_uniaoconexoes" name have no uid and are not remapped.
                    string uidJ = cnJ.StartsWith("mybijuncao_fed_") ? cnJ.Substring("mybijuncao_fed_".Length) : "";

                    if (!string.IsNullOrEmpty(uidJ)) {
                        var srcBase = dataSources.Elements("SqlDataSource").FirstOrDefault(s =>
                            (string)s.Attribute("ComponentName") == "mybijuncao_base_" + uidJ);

                        if (srcBase != null) {
                            var nBase = (string)srcBase.Attribute("Name") ?? "";
                            // Example: base Name "sqlDataSource1_base" gives "sqlDataSource1", and
                            // the non-generated SqlDataSource with that Name supplies the
                            // component name to restore.
                            var origName = nBase.EndsWith("_base") ? nBase.Substring(0, nBase.Length - "_base".Length) : nBase;

                            var origSrc = dataSources.Elements("SqlDataSource").FirstOrDefault(s =>
                                (string)s.Attribute("Name") == origName && !((string)s.Attribute("ComponentName") ?? "").StartsWith("mybijuncao_"));

                            if (origSrc != null) {
                                cnBase = (string)origSrc.Attribute("ComponentName") ?? "";
                            }
                        }
                    }

                    // No mapping is made when the original cannot be found; elements bound to that
                    // federation keep their DataSource value.
                    if (!string.IsNullOrEmpty(cnJ) && !string.IsNullOrEmpty(cnBase)) {
                        componentRemap[cnJ] = cnBase;
                    }
                }
            }

            // Every element with a DataSource attribute that names a mapped federation is pointed
            // back at the original. DataMember is removed because it held the union alias.
            foreach(var el in dashboard.Root.Descendants()) {
                var attr = el.Attribute("DataSource");
                if(attr != null && componentRemap.TryGetValue(attr.Value, out var originalName)) {
                    attr.Value = originalName;
                    var dm = el.Attribute("DataMember");
                    if(dm != null) {
                        dm.Remove();
                    }
                }
            }

            // Second pass removes every generated federation, mapped or not; the prefix test here
            // is the wider "mybijuncao_".
            foreach(var fed in dataSources.Elements("FederationDataSource").ToList()) {
                var cnJ = (string)fed.Attribute("ComponentName") ?? "";
                var nJ = (string)fed.Attribute("Name") ?? "";
                bool isGeneratedFed = cnJ.StartsWith("mybijuncao_") || nJ.EndsWith("_uniaoconexoes");

                if (isGeneratedFed) {
                    fed.Remove();
                }
            }
            // Removes the base and per-connection SQL clones.
            foreach(var s in dataSources.Elements("SqlDataSource").ToList()) {
                var cnJ = (string)s.Attribute("ComponentName") ?? "";
                if(cnJ.StartsWith("mybijuncao_")) {
                    s.Remove();
                }
            }

        }

        /// <summary>
        /// Plain concatenation: workd "/data" and ID "22" give "/data/22.xml".
        /// </summary>
        protected virtual string ResolveFileName(string dashboardID) {
            return workd + "/" + dashboardID + ".xml";
        }
        /// <summary>
        /// Lists the IDs this user may open, or null if any step throws. adx records how far the
        /// method got and is logged with the error.
        /// </summary>
        protected override IEnumerable<string> GetAvailableDashboardsID() {
            var adx = 0;
            try {
                var readers = new List<string>();
                var path = bc.mpathr() ;
                List<string> dashboards = new List<string>();

                // Start from every top-level .xml file name in workd except snapshots.
                IEnumerable<string> dashboardIds = new DirectoryInfo(workd).GetFiles("*.xml", SearchOption.TopDirectoryOnly)
                    .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                    .Where(name => !EhSnapshotTemporario(name))
                    .ToList();

                //
                try
                {
                    // When profile queries return dashboards, that list replaces the file list
                    // entirely, with snapshots removed and duplicates dropped without case. Any
                    // error in these queries is ignored and the file list is kept.
                    var srf = "SELECT perfil FROM perfil WHERE usuario='" + EscaparSql(lo_login) + "' AND empresa='" + EscaparSql(lo_empresa) + "' GROUP BY perfil";
                    var sr = bc.ExecutaSQLDataTable(srf, bc.fconexaop(), "sqlite");
                    string perfils = "";
                    if (sr != null)
                    {
                        for (int i = 0; i < sr.Rows.Count; i++)
                        {
                            if (perfils != "") { perfils += ",";  }
                            perfils += "'" + EscaparSql(sr.Rows[i][0].ToString()) + "'";
                        }
                        if (perfils != "") {
                            // The profile names are quoted and escaped one by one and joined for
                            // the IN clause; each resulting dashboards value is split on commas.
                            srf = "SELECT dashboards FROM perfil WHERE perfil IN (" + perfils + ") AND empresa='" + EscaparSql(lo_empresa) + "' AND dashboards<>'' and modulo='" + EscaparSql(lo_modulo) + "' GROUP BY modulo";
                            sr = bc.ExecutaSQLDataTable(srf, bc.fconexaop(), "sqlite");
                            if (sr !=null)
                            {
                                for (int i = 0; i < sr.Rows.Count; i++)
                                {
                                    var abc = sr.Rows[i][0].ToString();
                                    dashboards.AddRange(abc.Split(","));
                                }
                            }
                        }
                    }
                }
                catch (Exception exep)
                {
                }
                if (dashboards != null && dashboards.Count > 0) {
                    dashboardIds = dashboards.Where(dashboard => !EhSnapshotTemporario(dashboard))
                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                             .ToList();
                }
                //
                adx = 2;
                var gf = path + "/" + lo_empresa + "/intranet/" + lo_modulo;
                gf = gf.Replace("/", "/");
                string hide = "N";
                //

                string[] filesPath = null;
                // formatacao.ini is read once into lines, and the ativarproducao flag is then
                // looked up per ID from those lines.
                if (File.Exists(gf + "/formatacao.ini"))
                {
                    filesPath = File.ReadAllLines(gf + "/formatacao.ini", System.Text.Encoding.Default);
                }
                adx = 3;
                var sina = 1;
                foreach (var each in dashboardIds)
                {
                    hide = "";
                    if (filesPath != null)
                    {
                        hide = Strings.Trim(bc.rreadv1(filesPath, each, "ativarproducao",""));
                    }
                    //
                    var pe = Strings.Trim(bc.rread1(path + "/" + lo_empresa + "/config_dashboard.ini", lo_modulo, each + "_" + lo_login + "_permissao"));

                    // A profile-provided list grants permission to every ID in it; otherwise the
                    // <id>_<login>_permissao key in config_dashboard.ini decides.
                    if(dashboards != null && dashboards.Count >0) {
                        pe = "True";
                    }
                    // A non-empty "abriraba" context value overrides both: it lists 1-based
                    // positions in dashboardIds. For example, "1,3" allows only the first and
                    // third IDs.
                    if (!string.IsNullOrEmpty(ContextManager.GetValue("abriraba")))
                    {
                        pe = "";

                        var abriraba = ContextManager.GetValue("abriraba");
                        if (!string.IsNullOrEmpty(abriraba))
                        {
                            var aberturas = abriraba.Split(",");
                            if(aberturas.Contains(sina.ToString()))
                            {
                                pe = "True";
                            }
                        }
                    }


                    // Allowed IDs are added when permission is "True" or "true", or when adm is
                    // "sim". Admins see hidden IDs; others skip IDs whose ativarproducao is "true"
                    // or "True".
                    if(pe.Trim() == "True" || pe.Trim() == "true" || adm == "sim") { 
                    if (adm != "sim") {
                            if (hide.Trim()!="true" && hide.Trim() != "True") {
                               
                                    readers.Add(each);
                                
                            }
                        }
                        else {
                                readers.Add(each);
                            
                        }
                      }
                    sina++; 
                }
                adx = 4;
                // If nothing qualified, every ID is offered, with the same hidden-flag rule for
                // non-admins.
                if(readers.Count == 0) {
                    foreach (var each in dashboardIds) {
                        hide = "";
                        if (filesPath != null)
                        {
                            hide = Strings.Trim(bc.rreadv1(filesPath, each, "ativarproducao", ""));
                        }
                        //
                        adx = 5;
                        if (adm != "sim")
                        {
                            if (hide.Trim() != "true" && hide.Trim() != "True")
                            {
                                readers.Add(each);
                            }
                        }
                        else {
                                readers.Add(each);
                        }

                    }
                }
                RegistrarDiagnosticoCarga("paineis-disponiveis", "", string.Join(",", readers));
                //
                //[DashboardOrdem]
                //22|22enero_m_data|49
                //ativar_ordenacao
                adx = 6;
                // dashboard_ordem.ini sits in workd with "/DashboardWeb" removed from the path.
                var fileDashboardOrdemName = workd.Replace("/DashboardWeb", string.Empty);

                // Ordering applies only when ativar_ordenacao is "true" or "S"; otherwise readers
                // is returned in list order.
                var ativar_ordenacao = bc.rread1(fileDashboardOrdemName+ "/dashboard_ordem.ini", "DashboardOrdem", "ativar_ordenacao").Trim();
                if (!string.IsNullOrEmpty(ativar_ordenacao))
                {
                    if (ativar_ordenacao == "true" || ativar_ordenacao == "S")
                    {
                        // Slots 0 to 100 hold IDs at the positions configured under
                        // [DashboardOrdem]; IDs without a position then fill the first free slots.
                        string[] dOrdemPaineis = new string[101];
                        ArrayList dashboardsNamesSemOrdem = new ArrayList();
                        int posi9caoPainneloArray = 0;
                        foreach (var dashboard in readers.ToList())
                        {
                          var pos = bc.rread1(fileDashboardOrdemName + "/dashboard_ordem.ini", "DashboardOrdem", string.Format("{0}", dashboard));
                          adx = 7;
                            if (!string.IsNullOrEmpty(pos))
                            {
                                // Example: readers A, B, C, with C at 0 and A at 2, gives slots C,
                                // empty, A; B then fills slot 1, so the result is C, B, A.
                                dOrdemPaineis[int.Parse(pos)] = dashboard;
                            }
                            else
                            {
                                dashboardsNamesSemOrdem.Add(dashboard);
                            }
                        }
                        posi9caoPainneloArray = 0;
                        adx = 8;
                        foreach (var dashboard in dashboardsNamesSemOrdem)
                        {
                            posi9caoPainneloArray = 0;
                            foreach (var dasboardO in dOrdemPaineis.ToList())
                            {
                                if (string.IsNullOrEmpty(dasboardO))
                                {
                                    dOrdemPaineis[posi9caoPainneloArray] = dashboard.ToString().Trim();
                                    break;
                                }
                                posi9caoPainneloArray++;
                            }
                        }
                        adx = 9;
                        var lisfimp = new List<string>();
                        lisfimp.AddRange(dOrdemPaineis);
                        // Drops the empty slots, so gaps in the configured positions leave no
                        // holes in the result.
                        lisfimp.RemoveAll(x => string.IsNullOrEmpty(x) || string.IsNullOrEmpty(x));
                        return lisfimp.Where(dashboard => !EhSnapshotTemporario(dashboard)).ToList();
                    }
                }

                // Snapshots are filtered once more on every return path.
                return readers.Where(dashboard => !EhSnapshotTemporario(dashboard)).ToList();
                //
            }
            catch (Exception e3)
            {
                // On error, the stage reached (adx) and the message are logged, and the method
                // falls through to return null.
                RegistrarDiagnosticoCarga("erro-listagem", "", e3.Message);
                bc.grava_log("Erro getavailable:", adx.ToString(), e3.Message);
            }

            return null;
        }

        /// <summary>
        /// Wraps the listing so callers always get a list: null becomes empty and blank IDs are
        /// dropped.
        /// </summary>
        public IReadOnlyList<string> GetAvailableDashboardIdsForCurrentUser()
        {
            return (GetAvailableDashboardsID() ?? Enumerable.Empty<string>())
                .Where(dashboardId => !string.IsNullOrWhiteSpace(dashboardId))
                .ToList();
        }

        /// <summary>
        /// Works from pathd rather than workd: deletes &lt;pathd&gt;/Dashboardweb/&lt;id&gt;.xml,
        /// its key in dashboard_ordem.ini and its formatacoes/&lt;id&gt; folder, skipping any that
        /// is missing.
        /// </summary>
        public void DeleteDashboard(string dashboardID, string empresa, string modulo, string pathd)
        {

            var arquivoO = pathd + "/Dashboardweb/" + dashboardID + ".xml";
                    if (System.IO.File.Exists(arquivoO))
                    {
                        System.IO.File.Delete(arquivoO);
                        
                    }


                    //novo exclusao da ordem
            string ativar_ordenacaodaguinord = pathd;
            // The INI file is saved again only when the ID's key was actually removed.
            if (File.Exists(ativar_ordenacaodaguinord + "/dashboard_ordem.ini"))
            {
                MadMilkman.Ini.IniFile arquivo1 = new MadMilkman.Ini.IniFile();
                arquivo1.Load(ativar_ordenacaodaguinord + "/dashboard_ordem.ini");
                MadMilkman.Ini.IniSection secao = arquivo1.Sections["DashboardOrdem"];
                if (secao != null)
                {
                    MadMilkman.Ini.IniKey oordem = secao.Keys[dashboardID];
                    if (oordem != null)
                    {
                        secao.Keys.Remove(oordem);
                        arquivo1.Save(ativar_ordenacaodaguinord + "/dashboard_ordem.ini");
                    }
                }
            }
            
            //apagar a pasta de formatacoes
            if (System.IO.Directory.Exists(pathd + "/Dashboardweb/formatacoes/" + dashboardID))
            {
                // Directory.Delete without the recursive flag removes only an empty folder.
                System.IO.Directory.Delete(pathd + "/Dashboardweb/formatacoes/" + dashboardID);
            }
        }


        /// <summary>
        /// Case-insensitive "__snapshot__" prefix; null or blank IDs are never snapshots.
        /// </summary>
        private static bool EhSnapshotTemporario(string dashboardId) {
            return !string.IsNullOrWhiteSpace(dashboardId) &&
                   dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a snapshot, returns the non-blank "snapshot_dashboard_original" context value,
        /// falling back to the snapshot ID itself; other IDs are returned unchanged.
        /// </summary>
        private static string ObterDashboardIdLogico(string dashboardId) {
            if(!EhSnapshotTemporario(dashboardId)) {
                return dashboardId;
            }

            var original = ContextManager.GetValue("snapshot_dashboard_original") ?? "";
            return string.IsNullOrWhiteSpace(original) ? dashboardId : original;
        }

        //
        public Dashboard LoadObjDashboard(string dashboardID)
        {
            // Builds a Dashboard object straight from the file, without the schema refresh, item
            // reordering, custom properties, query rewriting, formats or joins that LoadDashboard
            // applies; returns null if the file is missing.
            string path = ResolveFileName(dashboardID);
            if (File.Exists(path))
            {
                XDocument document = XDocument.Load(path);
                Dashboard dashboard = new Dashboard();
                dashboard.LoadFromXDocument(document);
                //
                string path_param = bc.mpath(lo_empresa) + "/intranet/" + lo_modulo + "/paramConexao.ini";

                for(int i = 0, loopTo1 = dashboard.Parameters.Count - 1;i <= loopTo1;i++)
                {
                    DashboardParameter p = dashboard.Parameters[i];
                    // Keys are looked up under dashboardID as given, not under the logical ID.
                    // Values are strings, not DateTime, and any parse error propagates to the
                    // caller.
                    var x = bc.rread1(path_param, dashboardID, string.Format("param_{0}", p.Name));
                    if (x != "")
                    {
                        var result = x.ToString().Split("|");
                        int i2 = 0;

                        if (int.TryParse(result[0], out i2))
                        {
                            var cps = "";
                            var Opcao = int.Parse(result[0]);
                            // Options 0 to 11 build month/day/year without leading zeros; for
                            // example, option 1 in month 3 gives "3/1/<year>". Options 12 to 15
                            // use dd/MM/yyyy in pt-BR.
                            switch (Opcao)
                            {
                                // Option 0 means today here; LoadDashboard leaves option 0
                                // untouched.
                                case 0:
                                    {
                                        cps = DateTime.Now.Month.ToString() + "/" + DateTime.Now.Day.ToString() + "/" + DateTime.Now.Year.ToString();
                                        break;
                                    }

                                case 1:
                                    {
                                        cps = DateTime.Now.Month.ToString() + "/1/" + DateTime.Now.Year.ToString();
                                        break;
                                    }

                                case 2:
                                    {
                                        // First day of the current week, computed as in
                                        // LoadDashboard option 2: today minus Weekday plus 1.
                                        cps = DateTime.Now.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).Month.ToString() + "/" + DateTime.Now.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).Day.ToString() + "/" + DateTime.Now.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).Year.ToString();
                                        break;
                                    }

                                case 3:
                                    {
                                        cps = "1/1/" + DateTime.Now.Year.ToString();
                                        break;
                                    }

                                case 4:
                                    {
                                        // A missing or non-numeric amount counts as 0, so option 4
                                        // then gives today.
                                        int.TryParse(result.Length > 1 ? result[1] : "", out var i3);
                                        cps = DateTime.Now.AddDays(-i3).Month.ToString() + "/" + DateTime.Now.AddDays(-i3).Day.ToString() + "/" + DateTime.Now.AddDays(-i3).Year.ToString();
                                        break;
                                    }

                                case 5:
                                    {
                                        // With an empty amount, cps stays empty and the parameter
                                        // is set to an empty string.
                                        if (result[1] != "")
                                        {
                                            int i4 = int.Parse(result[1]);
                                            cps = DateTime.Now.AddMonths(-i4).Month.ToString() + "/1/" + DateTime.Now.AddMonths(-i4).Year.ToString();
                                        }

                                        break;
                                    }

                                case 6:
                                    {
                                        cps = DateTime.Now.Month.ToString() + "/" + ultimo_dia(DateTime.Now).ToString() + "/" + DateTime.Now.Year.ToString();
                                        break;
                                    }

                                case 7:
                                    {
                                        cps = "12/31/" + DateTime.Now.Year.ToString();
                                        break;
                                    }

                                case 8:
                                    {
                                        cps = "1/1/" + DateTime.Now.AddYears(-1).Year.ToString();
                                        break;
                                    }

                                case 9:
                                    {
                                        cps = "12/31/" + DateTime.Now.AddYears(-1).Year.ToString();
                                        break;
                                    }

                                case 10:
                                    {
                                        cps = DateTime.Now.AddMonths(-1).Month.ToString() + "/" + ultimo_dia(DateTime.Now.AddMonths(-1)).ToString() + "/" + DateTime.Now.AddMonths(-1).Year.ToString();
                                        break;
                                    }

                                case 11:
                                    {
                                        DateTime and = DateTime.Today;
                                        // Last day of the current week: week start plus 6 days.
                                        cps = and.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).AddDays(6).Month.ToString() + "/" + and.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).AddDays(6).Day.ToString() + "/" + and.AddDays(-DateAndTime.Weekday(DateTime.Today, Microsoft.VisualBasic.FirstDayOfWeek.System) + 1).AddDays(6).Year.ToString();
                                        break;
                                    }

                                case 12:
                                    {
                                        // Options 12 to 15 format day first; 13, 14 and 15 add
                                        // result[1] days, months or years to today.
                                        string pt = "pt-BR";
                                        CultureInfo ptBR = new CultureInfo(pt);
                                        cps = DateTime.Now.ToString("dd/MM/yyyy", ptBR);
                                        break;
                                    }

                                case 13:
                                    {
                                        DateTime prox = DateTime.Today;
                                        prox = prox.AddDays(int.Parse(result[1]));
                                        cps = prox.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
                                        break;
                                    }


                                case 14:
                                    {
                                        DateTime prox = DateTime.Today;
                                        prox = prox.AddMonths(int.Parse(result[1]));
                                        cps = prox.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
                                        break;
                                    }

                                case 15:
                                    {
                                        DateTime prox = DateTime.Today;
                                        prox = prox.AddYears(int.Parse(result[1]));
                                        cps = prox.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
                                        break;
                                    }
                            }
                            // Always assigned, so an unknown option number sets the parameter to
                            // an empty string.
                            p.Value = cps;
                        }
                    }
                }

                try
                {
                    foreach (IDashboardDataSource ds in dashboard.DataSources)
                    {
                        if (ds is DashboardSqlDataSource)
                        {
                            DashboardSqlDataSource dt = (DashboardSqlDataSource)ds;
                            // Same "modoside" switch and timeouts as LoadDashboard, read once per
                            // SQL source; no query validation handler is attached here.
                            string osmododisco = bc.cread(bc.mpathr() + "/config.ini", "modoside");
                            if (osmododisco == "true" || osmododisco == "True")
                            {
                                dt.DataProcessingMode = DataProcessingMode.Client;
                            }
                            else
                            {
                                dt.DataProcessingMode = DataProcessingMode.Server;
                            }
                            dt.ConnectionOptions.CommandTimeout = 150 * 4;
                            dt.ConnectionOptions.DbCommandTimeout = 9500;
                        }
                    }

                }
                catch { }
                return dashboard;
            }

            return null;
        }
        //
        public bool ValidaDados(string input, int n = 0)
        {
           // Check for SQL code injection.
            bool success = true;
          //  converte 1 para validação de formulario
            string dad = "select,insert,update,delete,drop,--,', or ";

            // Mode 1, used by ValidateQuery, checks only insert, update, delete and drop. Mode 0
            // also checks select, --, a single quote and " or ".
            if (n == 1) 
            {
                dad = "insert,update,delete,drop";
            
            }

            string[] strSplit = Strings.Split(dad, ",");
            // The input is split on commas, and a piece counts only if it equals a listed word
            // exactly, case included. For example, "a,drop,b" in mode 1 contains the piece "drop"
            // and fails.
            string[] strSplitInput = Strings.Split(input, ",");
          
            success = true;
            for (int i = Information.LBound(strSplit, 1), loopTo = Information.UBound(strSplit, 1); i <= loopTo; i++)
            {
                if (strSplitInput.Contains(strSplit[i]))
                {
                    success = false;
                    // In mode 0, a refusal also passes a message containing the input through
                    // bc.traduz to bc.Response_Write before returning false.
                    if (n == 0) { bc.Response_Write(bc.traduz("Controle de segurança restrigiu tentativa de comando: " + input + "<BR>Sistema encerrado.")); }
         
                    return success;
                }
            }
         
            return success;
        }
        //
    }

}
