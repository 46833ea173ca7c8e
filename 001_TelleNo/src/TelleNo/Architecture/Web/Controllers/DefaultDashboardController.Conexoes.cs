/*
 * Builds, for one dashboard request, the connections and data sources that the DevExpress
 * dashboard configurator will use, then gives both to the configurator. le_conexoes reads the
 * company's rows from the conexoes table in SQLite. When the caller is neither adm nor creator, it
 * keeps only the data sources named in the dashboard's XML, and a row owned by the current login
 * replaces a company row with the same name. Each row's connection string is chosen from session
 * strings, company strings and the row's own fields, in a fixed order. Database types become
 * entries in a CustomProvider; MongoDB, spreadsheet, file and ERP-style types become XML entries
 * in a DataSourceInMemoryStorage, with SharePoint and OneDrive workbooks first downloaded into a
 * local cache. Both results are cached in ContextManager under "nn" and "dsto", tagged by a
 * SHA-256 scope key, and reused while that key is unchanged; calls that share a context key run
 * one at a time under a lock.
 */
using BIWeb7.Architecture.Web;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.MongoDB;
using DevExpress.DataAccess.Sql;
using DevExpress.Utils;
using ExcelDataReader;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DashboardController
    {

        /// <summary>
        /// Returns "sessao" when the session has no login, and "" in every other case, including
        /// when an exception reaches the outer catch. The return value therefore does not tell
        /// success from failure; failures show only in DashboardRequestDiagnostics events and
        /// grava_log entries. configurator ends up with the storage and the provider built here,
        /// but only when the try block gets as far as the two Set calls near the end. modulo is a
        /// class member, not a parameter, and it appears in every path, key and query below.
        /// </summary>
        public string le_conexoes(DevExpress.DashboardWeb.DashboardConfigurator configurator, string adm, Microsoft.AspNetCore.Http.IHttpContextAccessor contextAccessor, string login, string ativarocultarmodocliente, string vvempresa)
        {
            // dashid comes from the request context and defaults to "". It names the dashboard XML
            // file and the offline data files, and it goes into both the lock key and the cache
            // key below.
            string dashid = ContextManager.GetValue("dashboardid") ?? "";
            string currentCtx = ContextManager.GetCurrentCtx() ?? "";
            // The lock key joins context, company, module, login, dashboard and the two
            // per-request override names (nomeConexao, nomebanco) with '|'. Example: context "c1",
            // company "e1", module "vendas", login "ana", dashboard "7" and no overrides give
            // "c1|e1|vendas|ana|7||". Requests that produce the same key run one after the other;
            // any difference in these values lets them run side by side.
            string localKey = $"{currentCtx}|{vvempresa}|{modulo}|{login}|{dashid}|{ContextManager.GetValue("nomeConexao")}|{ContextManager.GetValue("nomebanco")}";
            // GetOrAdd returns the lock object already stored for this key, or stores a new one
            // the first time the key is seen, so equal keys always share one monitor. The lambda
            // is static and captures nothing. This method adds entries to the dictionary and never
            // removes them.
            object localLock = _leConexoesLocksPorCtx.GetOrAdd(localKey, static _ => new object());

            // The lock covers the whole rebuild, including SQLite queries, workbook downloads and
            // token refreshes. This matters because the cache entries "nn", "dsto" and
            // "conexoes_cache_escopo" are read near the top and written near the end. Two
            // overlapping calls with the same key could otherwise read a half-written scope, or
            // write back results built from different inputs.
            lock (localLock)
            {
                // Records the start of the call with the identifiers that shape the result, so
                // later events for the same request can be matched to these values.
                DashboardRequestDiagnostics.Write("connections.start", new { currentCtx, dashid, vvempresa, modulo, adm });
                try
                {
                    // Starts empty. It is replaced below by the cached provider when "nn" holds
                    // one; otherwise connection entries are added to it row by row.
                    CustomProvider connectionProviderAux = new CustomProvider();
                    // Always a new storage. Its entries come either from the cached "dsto" XML or
                    // from the rows processed below, and the AuditoriaAcesso entry is added to it
                    // after both.
                    DataSourceInMemoryStorage dataSourceStorage = new DataSourceInMemoryStorage();

                    // BaseController supplies the session reads, SQL helpers, path helpers,
                    // decryption and logging used throughout the method.
                    BaseController bas = new BaseController();
                    // An empty session login ends the call before any cache, query or configurator
                    // work; "sessao" is the only non-empty value this method returns.
                    if (bas.Session("login") == "")
                    {
                        DashboardRequestDiagnostics.Write("connections.session-missing");
                        return "sessao";
                    }

                    // Both flags start false and become true only when the matching half is
                    // restored from the cache. Together they decide below which halves still have
                    // to be rebuilt, and both are written to the log with the lock key.
                    bool readProvider = false;
                    bool readDataSource = false;
                    // The text of this module's dashboard_ordem.ini goes into the cache key, so
                    // editing that file makes the next call rebuild everything. A missing file
                    // contributes "" and does not throw.
                    string dashboardOrdemPath = Path.Combine(bas.mpath(vvempresa), "intranet", modulo, "dashboard_ordem.ini");
                    string dashboardOrdem = System.IO.File.Exists(dashboardOrdemPath) ? System.IO.File.ReadAllText(dashboardOrdemPath) : "";
                    // Joins every value that can change which connections are built or how their
                    // strings resolve, using a control character as separator so that neighbouring
                    // values cannot merge into the same text. Without the separator, "ab" + "c"
                    // and "a" + "bc" would give equal material. Null company, module or login
                    // count as "". The session strings, the three override names and the ordering
                    // file are all included.
                    string cacheKeyMaterial = string.Join("\u001F", new[]
                    {
                        vvempresa ?? "",
                        modulo ?? "",
                        login ?? "",
                        dashid,
                        bas.Session("uustring"),
                        bas.Session("ttustring"),
                        bas.Session("ustring"),
                        bas.Session("tustring"),
                        bas.Session("empstring"),
                        bas.Session("emptipostring"),
                        ContextManager.GetValue("nomeConexao") ?? "",
                        ContextManager.GetValue("nomebanco") ?? "",
                        ContextManager.GetValue("nomeservidor") ?? "",
                        dashboardOrdem
                    });
                    // SHA-256 of the UTF-8 material, written by Convert.ToHexString as 64
                    // uppercase hex characters. The stored scope is compared ordinally, so any
                    // change in any part of the material gives a different key and counts as a
                    // miss.
                    string cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKeyMaterial)));
                    // The scope stored in the context names the key material that the current "nn"
                    // and "dsto" were built for; it is "" on the first call of a context.
                    string cachedScope = ContextManager.GetValue("conexoes_cache_escopo") ?? "";
                    // On a scope mismatch, including the first call when nothing is stored yet,
                    // the cached provider, the cached data sources and the conexoes_lidas marker
                    // are cleared before they are read. This keeps connections built for another
                    // company, user, dashboard or session string from being reused. The new scope
                    // is written only at the end of the try block, and only when caches are
                    // enabled.
                    if (!string.Equals(cachedScope, cacheKey, StringComparison.Ordinal))
                    {
                        ContextManager.SetValue("nn", "");
                        ContextManager.SetValue("dsto", "");
                        ContextManager.SetValue("conexoes_lidas", "");
                    }
                    // With caches disabled, both entries are cleared even when the scope matches,
                    // and both reads below yield null. Every call then rebuilds both halves, and
                    // nothing is written back at the end.
                    if (_desativarCachesDashboard)
                    {
                        ContextManager.SetValue("nn", "");
                        ContextManager.SetValue("dsto", "");
                    }
                    // n is null when caches are off and "" after a scope mismatch; in both cases
                    // the provider stays the new empty one created above.
                    string n = _desativarCachesDashboard ? null : ContextManager.GetValue("nn");
                    if (!string.IsNullOrEmpty(n))
                    {
                        // The provider is read back with TypeNameHandling.All because it is
                        // written with the same setting at the end of this method. The type names
                        // embedded in the JSON let each connection parameter object come back as
                        // its concrete class rather than a base type.
                        connectionProviderAux = JsonConvert.DeserializeObject<CustomProvider>(n, new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.All
                        })!;
                        // readProvider becomes true only when deserialization returns an object.
                        readProvider = connectionProviderAux != null;
                    }

                    // dsto maps each storage data source name to its XML text. It is filled either
                    // from the cache or by the storage cases below, then serialized back to "dsto"
                    // at the end, so the names kept here are exactly what the next call
                    // re-registers.
                    Dictionary<string, string> dsto = new Dictionary<string, string>();
                    // Like n above, this is null when caches are off and "" after a scope
                    // mismatch; both leave dsto empty and readDataSource false.
                    string dstoValue = _desativarCachesDashboard ? null : ContextManager.GetValue("dsto");
                    if (!string.IsNullOrEmpty(dstoValue))
                    {
                        // The cached dictionary was written with System.Text.Json at the end of
                        // this method, so it is read back with the same library.
                        dsto = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(dstoValue);

                        foreach (KeyValuePair<string, string> pair in dsto)
                        {
                            // Each cached XML string is parsed and registered again under its
                            // name. A malformed entry makes XElement.Parse throw into the outer
                            // catch, and the call then ends without reaching the configurator.
                            XElement xElement = XElement.Parse(pair.Value);
                            dataSourceStorage.RegisterDataSource(pair.Key, xElement);
                        }

                        // Set once the whole dictionary has been registered. A cached empty
                        // dictionary ("{}") still counts as read, so a scope that has no storage
                        // sources does not rebuild them.
                        readDataSource = true;
                    }

                    // Logs the lock key together with the two cache-hit flags, written as "True"
                    // or "False".
                    bas.grava_log("ctxkey: " + localKey, readProvider.ToString(), readDataSource.ToString(), 0);
                    // provider and datasource mean "this half still has to be built". Example:
                    // provider cached, storage not, gives provider false and datasource true. The
                    // row loop runs if either is true, and the check just before the switch then
                    // limits work to the missing half.
                    bool provider = !readProvider;
                    bool datasource = !readDataSource;
                    // When both halves came from the cache, the dashboard XML, the SQLite query
                    // and all row processing are skipped entirely.
                    if (provider || datasource)
                    {
                        // filtracon becomes an extra SQL condition that limits rows to the data
                        // sources used by this dashboard. It stays "" for adm, for creators, when
                        // the XML file is missing and when the file has no data sources; in those
                        // cases every company-wide row is read.
                        string filtracon = "";
                        try
                        {
                            // Example: company "e1", module "vendas" and dashboard "7" give
                            // mpathr() + "/e1/intranet/vendas/DashboardWeb/7.xml".
                            string file2 = bas.mpathr() + "/" + vvempresa + "/intranet/" + modulo + "/DashboardWeb/" + dashid + ".xml";

                            Dashboard d1 = new Dashboard();
                            // The filter applies only when adm is not "sim" and the context value
                            // criador is not "sim". Either flag set to "sim" leaves filtracon
                            // empty, so every company-wide connection is read.
                            if (adm != "sim" && ContextManager.GetValue("criador") != "sim")
                            {
                                if (System.IO.File.Exists(file2))
                                {
                                    d1.LoadFromXml(file2);
                                    foreach (var di in d1.DataSources)
                                    {
                                        if (filtracon == "")
                                        {
                                            // The first source opens the group with " and (", each
                                            // later one adds " or ", and the closing parenthesis
                                            // is added after the loop. Trace for sources A and B:
                                            // " and (" becomes " and ( nome= 'A'", then " and (
                                            // nome= 'A' or  nome= 'B'", then ")" is appended.
                                            filtracon = " and (";
                                        }
                                        else
                                        {
                                            filtracon += " or ";
                                        }

                                        // SQL sources are matched on the name of their connection,
                                        // while Excel, federation and any other kind are matched
                                        // on their own data source name, since nome in conexoes is
                                        // compared with whichever name is taken here.
                                        if (di is DashboardSqlDataSource)
                                        {
                                            DashboardSqlDataSource d = (DashboardSqlDataSource)di;
                                            // Single quotes are doubled so the name stays inside
                                            // the SQL literal: d'agua becomes 'd''agua'. A null
                                            // name adds nothing, which gives nome= ''.
                                            filtracon += " nome= '" + d.Connection.Name?.Replace("'", "''") + "'";
                                        }
                                        else if (di is DashboardExcelDataSource)
                                        {
                                            DashboardExcelDataSource d = (DashboardExcelDataSource)di;
                                            filtracon += " nome= '" + d.Name?.Replace("'", "''") + "'";
                                        }
                                        else if (di is DashboardFederationDataSource)
                                        {
                                            DashboardFederationDataSource d = (DashboardFederationDataSource)di;
                                            filtracon += " nome= '" + d.Name?.Replace("'", "''") + "'";
                                        }
                                        else
                                        {
                                            IDashboardDataSource d = di;
                                            filtracon += " nome= '" + d.Name?.Replace("'", "''") + "'";
                                        }
                                    }
                                }
                                // The group is closed only when at least one source was added, so
                                // a dashboard with no sources adds no condition at all.
                                if (filtracon != "")
                                {
                                    filtracon += ")";
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure while loading or walking the XML is logged, and the query
                            // below still runs with whatever filtracon held at that point.
                            bas.grava_log("Erro: ", ex.ToString(), "", 0);
                        }

                        // Company rows are those for vvempresa whose usuario is null or empty;
                        // rows owned by a single user are looked up one at a time below. With the
                        // filter traced above the query ends in: where empresa='e1' and
                        // coalesce(usuario, '') = '' and ( nome= 'A' or  nome= 'B').
                        string sqls = "Select * from conexoes where empresa='" + vvempresa?.Replace("'", "''") + "' and coalesce(usuario, '') = ''" + filtracon;

                        // Runs against the SQLite connection from fconexaocon. A null or empty
                        // result skips every row but still reaches the cache write and the
                        // configurator calls, so the dashboard gets whatever was restored from the
                        // cache or nothing at all.
                        DataTable tt = bas.ExecutaSQLDataTable(sqls, bas.fconexaocon(), "sqlite", "", "");
                        // rows is null when the query returned no table; hasFilter tells whether
                        // the dashboard filter was applied.
                        DashboardRequestDiagnostics.Write("connections.query", new { rows = tt?.Rows.Count, hasFilter = !string.IsNullOrEmpty(filtracon) });
                        if (tt != null && tt.Rows.Count > 0)
                        {

                            string nn = "";
                            // Rows are visited in the order SQLite returned them. Where two rows
                            // end up with the same name, the later one overwrites the dsto entry
                            // for that name.
                            for (int i = 0; i <= tt.Rows.Count - 1; i++)
                            {

                                // Each row has its own try block. An exception in it, such as
                                // int.Parse on a bad port, a missing Excel file or a duplicate
                                // header, is reported with the row index, and the loop moves on to
                                // the next row.
                                try
                                {
                                    // nn is the connection name. It is the key for the row's
                                    // provider or storage entry and the name matched against the
                                    // per-user row and against nomeConexao.
                                    nn = bas.snull(tt.Rows[i]["nome"], "");
                                    string tipo = bas.snull(tt.Rows[i]["tipo"], "");
                                    DashboardRequestDiagnostics.Write("connections.item.start", new { index = i, name = nn, type = tipo });

                                    DataRow dd = tt.Rows[i];

                                    // empstring is a company-level connection string held in the
                                    // session. When present it is decrypted, flattened to a single
                                    // line, and its #senha# placeholder is filled from
                                    // empsenhastring. It is read again for every row and is used
                                    // later only when no user string is left.
                                    string vempstring = ContextManager.GetValue("empstring");
                                    if (vempstring != "")
                                    {
                                        // CR and LF are each replaced by a space, so a string
                                        // stored across lines becomes one line, for example
                                        // "Server=H\r\nDatabase=D" turns into "Server=H
                                        // Database=D".
                                        vempstring = bas.decifrar(vempstring, false);
                                        vempstring = Microsoft.VisualBasic.Strings.Replace(vempstring, Microsoft.VisualBasic.Constants.vbCr, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        vempstring = Microsoft.VisualBasic.Strings.Replace(vempstring, Microsoft.VisualBasic.Constants.vbLf, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        vempstring = Microsoft.VisualBasic.Strings.Replace(vempstring, "#senha#", ContextManager.GetValue("empsenhastring"), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        bas.grava_log("empstring", "***", "", 0);
                                    }

                                    // emptipostring names the database type that goes with
                                    // empstring. It is decrypted when not empty, and the resulting
                                    // value is written back to the context under the same key.
                                    string vemptipostring = ContextManager.GetValue("emptipostring");
                                    if (!string.IsNullOrEmpty(vemptipostring))
                                    {
                                        vemptipostring = bas.decifrar(vemptipostring, false);
                                    }
                                    if (vemptipostring != null)
                                    {
                                        ContextManager.SetValue("emptipostring", vemptipostring);
                                    }

                                    // Looks for a row with the same name and company that belongs
                                    // to this login. If one exists, it replaces dd, so its
                                    // password, login, database, server, cstring and parameters
                                    // columns are used. The company string and its type are
                                    // cleared so they cannot win over the user's row. The name and
                                    // the type still come from the company row.
                                    DataTable verificaconusu = bas.ExecutaSQLDataTable("Select * from conexoes where nome='" + nn.Replace("'", "''") + "' and empresa='" + vvempresa?.Replace("'", "''") + "' and usuario='" + login?.Replace("'", "''") + "'", bas.fconexaocon(), "sqlite", "", "");
                                    if (verificaconusu != null)
                                    {
                                        if (verificaconusu.Rows.Count > 0)
                                        {
                                            // se existir a conexão com usuario , sobrepoe as informações
                                            dd = verificaconusu.Rows[0];
                                            vempstring = "";
                                            vemptipostring = "";
                                        }
                                    }

                                    // Keeps the row's original name for the nomeConexao comparison
                                    // below, independent of the later changes to tipo.
                                    string vnomeconexao = nn;

                                    // Rows with an empty type or name are passed over: they reach
                                    // neither the switch nor the item.done event.
                                    if (!string.IsNullOrEmpty(tipo) && !string.IsNullOrEmpty(nn))
                                    {
                                        string servidor = "";
                                        string bancodados = "";
                                        // The password, login, database and server columns are
                                        // stored encrypted and are decrypted here; empty or null
                                        // columns are read as "".
                                        string senha = bas.decifrar(bas.snull(dd["senha"], ""), false);

                                        string loginn = bas.decifrar(bas.snull(dd["login"], ""), false);
                                        string cstring = bas.snull(dd["cstring"], "");
                                        bancodados = bas.decifrar(bas.snull(dd["datasource"], ""), false);
                                        servidor = bas.decifrar(bas.snull(dd["servidor"], ""), false);

                                        // cstring is decrypted only when present. It is then
                                        // flattened and its #senha# placeholder is filled with
                                        // this row's own decrypted password. Example:
                                        // "Server=H;Password=#senha#" with senha "x" becomes
                                        // "Server=H;Password=x".
                                        if (!string.IsNullOrEmpty(cstring))
                                        {
                                            cstring = bas.decifrar(cstring, false);
                                            cstring = Microsoft.VisualBasic.Strings.Replace(cstring, Microsoft.VisualBasic.Constants.vbCr, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            cstring = Microsoft.VisualBasic.Strings.Replace(cstring, Microsoft.VisualBasic.Constants.vbLf, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            cstring = Microsoft.VisualBasic.Strings.Replace(cstring, "#senha#", senha, 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        }

                                        // ss is the user-level connection string. It comes from
                                        // ustring and falls back to ustringweb only when ustring
                                        // is exactly "".
                                        string ss = ContextManager.GetValue("ustring");
                                        if (ss == "")
                                        {
                                            ss = ContextManager.GetValue("ustringweb");
                                        }

                                        // tconexao is the type that goes with the user string. It
                                        // is decrypted only when not empty, as ss is just below.
                                        string ttt = ContextManager.GetValue("tconexao");
                                        if (!string.IsNullOrEmpty(ttt))
                                        {
                                            ttt = bas.decifrar(ttt, false);
                                        }
                                        if (!string.IsNullOrEmpty(ss))
                                        {
                                            ss = bas.decifrar(ss, false);
                                        }
                                        // When a user string exists, its decrypted form and the
                                        // decrypted tconexao are stored back as ustring and
                                        // tustring, and a masked log line is written. The outer
                                        // test also lets an empty cstring into the block, but
                                        // nothing runs inside unless ss is set.
                                        if (!string.IsNullOrEmpty(ss) || string.IsNullOrEmpty(cstring))
                                        {
                                            if (!string.IsNullOrEmpty(ss))
                                            {
                                                if (ss != null)
                                                {
                                                    ContextManager.SetValue("ustring", ss);
                                                }
                                                if (ttt != null)
                                                {
                                                    ContextManager.SetValue("tustring", ttt);
                                                }
                                                bas.grava_log("ustring", "***", "", 0);


                                            }
                                        }

                                        string nnot = "notificacao_" + modulo + "_" + dashid;
                                        // A non-empty ss goes through decifrar once more, is
                                        // flattened to one line, and gets #senha# filled with the
                                        // decrypted usenhastring value.
                                        if (!string.IsNullOrEmpty(ss))
                                        {
                                            ss = bas.decifrar(ss, false);
                                            ss = Microsoft.VisualBasic.Strings.Replace(ss, Microsoft.VisualBasic.Constants.vbCr, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            ss = Microsoft.VisualBasic.Strings.Replace(ss, Microsoft.VisualBasic.Constants.vbLf, " ", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                            ss = Microsoft.VisualBasic.Strings.Replace(ss, "#senha#", bas.decifrar(ContextManager.GetValue("usenhastring"), false), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                                        }



                                        // When uustring and ttustring are both non-null in the
                                        // context, they replace the string and type gathered so
                                        // far. The non-short-circuit & reads both values in every
                                        // case.
                                        if ((ContextManager.GetValue("uustring") != null) & (ContextManager.GetValue("ttustring") != null))
                                        {
                                            ss = ContextManager.GetValue("uustring");
                                            ttt = ContextManager.GetValue("ttustring");
                                            bas.grava_log("ustring-2", "***", "", 0);
                                        }

                                        // The adm and master logins drop any user string. For them
                                        // the choice below goes to the company string, then
                                        // cstring, then the row's separate fields.
                                        if (login == "adm" || login == "master")
                                        {
                                            ss = "";
                                            ttt = "";
                                        }
                                        // The order of precedence is user string, then company
                                        // string, then cstring. The company string is taken only
                                        // when ss is blank after Trim, and tipo is then replaced
                                        // by emptipostring, so the switch follows the company's
                                        // type. Example: a row of type "sql" with empstring set,
                                        // emptipostring "postgre" and no user string runs the
                                        // postgre case with ss = empstring.
                                        if (String.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ss)) && !String.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vempstring)))
                                        {
                                            ss = vempstring;
                                            tipo = vemptipostring;
                                        }

                                        // cstring is used last, and only while ss is still blank.
                                        // When all three sources are blank, each case builds its
                                        // parameters from servidor, bancodados, loginn and senha
                                        // instead.
                                        if (Microsoft.VisualBasic.Strings.Trim(ss) == "" & Microsoft.VisualBasic.Strings.Trim(cstring) != "")
                                        {
                                            ss = cstring;
                                        }


                                        // Only the row whose original name equals the context
                                        // nomeConexao, compared without case, takes the
                                        // per-request database and server overrides.
                                        if (string.Equals(vnomeconexao, ContextManager.GetValue("nomeConexao"), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The separate database field is replaced only when
                                            // the row already has one, so a row without a database
                                            // stays without one.
                                            if (!String.IsNullOrEmpty(ContextManager.GetValue("nomebanco")) && bancodados != "")
                                            {
                                                bancodados = ContextManager.GetValue("nomebanco");
                                            }
                                            // A non-blank chosen string has its database rewritten
                                            // through trocabanco, so the override reaches rows
                                            // that connect through a full string as well as rows
                                            // that use separate fields.
                                            if (!String.IsNullOrEmpty(ss) && !String.IsNullOrEmpty(ContextManager.GetValue("nomebanco")))
                                            {
                                                ss = bas.trocabanco(ss, ContextManager.GetValue("nomebanco"));
                                            }

                                            // The server override follows the same two rules as
                                            // the database: the field is replaced only when
                                            // already set, and a non-blank string is rewritten
                                            // through trocaservidor.
                                            if (!String.IsNullOrEmpty(ContextManager.GetValue("nomeservidor")) && servidor != "")
                                            {
                                                servidor = ContextManager.GetValue("nomeservidor");
                                            }
                                            if (!String.IsNullOrEmpty(ss) && !String.IsNullOrEmpty(ContextManager.GetValue("nomeservidor")))
                                            {
                                                ss = bas.trocaservidor(ss, ContextManager.GetValue("nomeservidor"));
                                            }
                                        }

                                        // The Google settings come from the company's config ini,
                                        // where they are stored encrypted. They are read for every
                                        // row but used only by the Google Drive cases.
                                        string gClientID = bas.decifrar(bas.cread(bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini", "google-clientid", "", 0));
                                        string gSecret = bas.decifrar(bas.cread(bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini", "google-clientsecret", "", 0));
                                        string gUriRedirect = bas.decifrar(bas.cread(bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini", "google-urlredirect", "", 0));
                                        // Any #senha# still present in the chosen string, whatever
                                        // its source, is filled from empsenhastring. Strings
                                        // already filled earlier have no placeholder left and pass
                                        // through unchanged.
                                        ss = Microsoft.VisualBasic.Strings.Replace(ss, "#senha#", ContextManager.GetValue("empsenhastring"), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);

                                        DashboardRequestDiagnostics.Write("connections.item.parameters-ready", new { index = i, name = nn, type = tipo });

                                        // These two helpers classify the type: nativeProvider for
                                        // types that go into the connection provider,
                                        // storageProvider for types that go into the data source
                                        // storage.
                                        bool nativeProvider = UsaProviderNativo(tipo);
                                        bool storageProvider = UsaDataSourceStorage(tipo);
                                        // A row continues only if it feeds a half that is being
                                        // rebuilt: a native type while the provider is missing, or
                                        // a storage type while the storage is missing. Example:
                                        // with the provider cached and the storage missing, a row
                                        // that only UsaProviderNativo accepts is skipped. A type
                                        // rejected by both helpers never reaches the switch, and
                                        // skipped rows log no item.done event.
                                        if ((!nativeProvider || !provider) && (!storageProvider || !datasource))
                                        {
                                            continue;
                                        }

                                        // The switch uses the type trimmed and lowercased, so "SQL
                                        // " and "sql" pick the same case. A type with no case adds
                                        // nothing but still logs item.done.
                                        switch (Microsoft.VisualBasic.Strings.Trim(Microsoft.VisualBasic.Strings.LCase(tipo)))
                                        {

                                            // For Access, servidor holds the path of the database
                                            // file; no credentials are passed.
                                            case "access":
                                                {
                                                    string path = servidor;
                                                    string fileName1 = path;
                                                    Access2007ConnectionParameters accessParams = new Access2007ConnectionParameters
                                                    {
                                                        FileName = fileName1
                                                    };
                                                    // The database cases set tipo to the connection
                                                    // name, so the provider entry uses nn both as key
                                                    // and as its second argument, and item.done reports
                                                    // the name in its type field.
                                                    tipo = nn;
                                                    connectionProviderAux.AddConnectionParameter(nn, tipo, accessParams);
                                                    break;
                                                }

                                            case "sql":
                                                {
                                                    tipo = nn;
                                                    // A non-blank ss is used as a custom connection
                                                    // string. Otherwise separate parameters with SQL
                                                    // Server authentication and TrustServerCertificate
                                                    // switched on are built from the row.
                                                    if (!String.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ss)))
                                                    {
                                                        // InStr returns 0 when "xpoprovider" does not occur
                                                        // in the lowercased string. A string that already
                                                        // names its provider is passed on unchanged.
                                                        if (Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(ss), "xpoprovider")== 0)
                                                        {
                                                            // Only the Server and Database keywords are renamed;
                                                            // values keep their case.
                                                            // "Server=H;Database=D" becomes
                                                            // "@XpoProvider=MSSqlServer;Data Source=H;Initial
                                                            // Catalog=D".
                                                            ss = "@XpoProvider=MSSqlServer;" + Regex.Replace(Regex.Replace(ss, @"(^|;)\s*server\s*=", "$1Data Source=", RegexOptions.IgnoreCase), @"(^|;)\s*database\s*=", "$1Initial Catalog=", RegexOptions.IgnoreCase);
                                                        }
                                                        bas.grava_log("ustring-3", "***", "", 0);
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        // The decrypted row fields fill the parameters; an
                                                        // empty database name is passed through as "".
                                                        var mssqlConnectionParameters = new MsSqlConnectionParameters()
                                                        {
                                                            ServerName = servidor,
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha,
                                                            AuthorizationType = MsSqlAuthorizationType.SqlServer,
                                                            TrustServerCertificate = DefaultBoolean.True
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, mssqlConnectionParameters);
                                                    }

                                                    break;
                                                }

                                            // SQLite follows the same order as the other cases: a
                                            // custom string if present, otherwise servidor taken
                                            // as the file name.
                                            case "sqlite":
                                                {

                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        var sQLiteConnectionParameters = new SQLiteConnectionParameters
                                                        {
                                                            FileName = servidor
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, sQLiteConnectionParameters);
                                                    }

                                                    break;
                                                }

                                            case "mysql":
                                                {
                                                    {
                                                        string portaconexao = "";
                                                        // InStr and Mid count from 1. Example: servidor
                                                        // "db.local:3307" gives InStr 9, Mid(servidor, 10) =
                                                        // "3307" and Mid(servidor, 1, 8) = "db.local". A
                                                        // server value without ':' keeps its whole text and
                                                        // no port.
                                                        int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, ":");
                                                        if (vcp > 0)
                                                        {
                                                            portaconexao = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                            servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                        }

                                                        tipo = nn;
                                                        // A custom string still wins over the split values;
                                                        // the host and port found above are used only by the
                                                        // two parameter branches.
                                                        if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                        {
                                                            var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                            connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                        }
                                                        else if (!string.IsNullOrEmpty(Strings.Trim(portaconexao)))
                                                        {
                                                            // The port is converted with int.Parse, which throws
                                                            // on non-digits and sends the row to its catch. SSL
                                                            // is required unless
                                                            // MySqlConnectionOptions.DisableSsl reports true for
                                                            // this row.
                                                            var mySqlConnectionParameters = new MySqlConnectionParameters
                                                            {
                                                                ServerName = servidor,
                                                                PortNumber = int.Parse(portaconexao),
                                                                DatabaseName = bancodados,
                                                                UserName = loginn,
                                                                Password = senha,
                                                                SslMode = MySqlConnectionOptions.DisableSsl(dd) ? MySqlSslMode.None : MySqlSslMode.Required
                                                            };
                                                            connectionProviderAux.AddConnectionParameter(nn, tipo, mySqlConnectionParameters);
                                                        }
                                                        else
                                                        {
                                                            // With no port, the parameters are built without
                                                            // PortNumber; the SSL rule is the same as in the
                                                            // branch above.
                                                            var mySqlConnectionParameters = new MySqlConnectionParameters
                                                            {
                                                                ServerName = servidor,
                                                                DatabaseName = bancodados,
                                                                UserName = loginn,
                                                                Password = senha,
                                                                SslMode = MySqlConnectionOptions.DisableSsl(dd) ? MySqlSslMode.None : MySqlSslMode.Required
                                                            };
                                                            connectionProviderAux.AddConnectionParameter(nn, tipo, mySqlConnectionParameters);
                                                        }
                                                    }
                                                    break;
                                                }

                                            // Follows the same order as the other database cases:
                                            // a non-blank ss becomes a custom string, otherwise
                                            // separate parameters from the decrypted row fields.
                                            case "db2":
                                                {
                                                    string portaconexao = "";
                                                    int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, ":    ");
                                                    if (vcp > 0)
                                                    {
                                                        portaconexao = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                        servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                    }
                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        // The DB2 parameters take server, database, login
                                                        // and password, with no port setting.
                                                        var dB2ConnectionParameters = new DB2ConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, dB2ConnectionParameters);
                                                    }

                                                    break;
                                                }

                                            // Same string-or-fields choice as DB2, with an extra
                                            // branch that sets a port when one was found in
                                            // servidor.
                                            case "sap hana":
                                                {
                                                    string portaconexao = "";
                                                    int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, ":    ");
                                                    if (vcp > 0)
                                                    {
                                                        portaconexao = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                        servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                    }
                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else if (!string.IsNullOrEmpty(Strings.Trim(portaconexao)))
                                                    {
                                                        // int.Parse throws on a port that is not a whole
                                                        // number, and the row is then skipped by its catch.
                                                        var hanaConnectionParameters = new HanaConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            PortNumber = int.Parse(portaconexao),
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, hanaConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        var hanaConnectionParameters = new HanaConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, hanaConnectionParameters);
                                                    }
                                                    break;
                                                }

                                            case "firebird":
                                                {
                                                    tipo = nn;
                                                    // A custom string ends the case at once. Only the
                                                    // separate-field path splits servidor at ':' into
                                                    // host and port, as the mysql case does.
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                        break;
                                                    }
                                                    {
                                                        string portaconexao = "";
                                                        int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, ":");
                                                        if (vcp > 0)
                                                        {
                                                            portaconexao = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                            servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                        }

                                                        // Without a port, the Firebird parameters take only
                                                        // server, database and credentials; with one,
                                                        // int.Parse fills PortNumber.
                                                        if (string.IsNullOrEmpty(portaconexao))
                                                        {
                                                            var firebirdconnectionParameters = new FireBirdConnectionParameters
                                                            {
                                                                ServerName = servidor,
                                                                DatabaseName = bancodados,
                                                                UserName = loginn,
                                                                Password = senha
                                                            };
                                                            connectionProviderAux.AddConnectionParameter(nn, tipo, firebirdconnectionParameters);
                                                        }
                                                        else
                                                        {
                                                            var firebirdconnectionParameters = new FireBirdConnectionParameters
                                                            {
                                                                ServerName = servidor,
                                                                DatabaseName = bancodados,
                                                                UserName = loginn,
                                                                Password = senha,
                                                                PortNumber = int.Parse(portaconexao)
                                                            };
                                                            connectionProviderAux.AddConnectionParameter(nn, tipo, firebirdconnectionParameters);
                                                        }

                                                        break;
                                                    }
                                                }

                                            // MongoDB rows go into the storage, not the provider,
                                            // and tipo is not replaced by the name here.
                                            case "mongodb":
                                                {
                                                    // When not blank, the row's parameters column names
                                                    // the collection; otherwise bancodados stands in for
                                                    // it, both for the connection parameters and for the
                                                    // collection lookup.
                                                    string collectionName = bas.snull(dd["parameters"], "");
                                                    var mdds = new DashboardMongoDBDataSource(tipo, nn);
                                                    mdds.ConnectionParameters = MongoDbEndpointParser.CreateConnectionParameters(servidor, loginn, senha,
                                                        string.IsNullOrWhiteSpace(collectionName) ? bancodados : collectionName);

                                                    // Receives the server, the credentials, the chosen
                                                    // collection, the database and cstring, and returns
                                                    // the collections to query.
                                                    IReadOnlyList<string> collectionNames = MongoDbEndpointParser.ResolveCollectionNames(
                                                        servidor,
                                                        loginn,
                                                        senha,
                                                        string.IsNullOrWhiteSpace(collectionName) ? bancodados : collectionName,
                                                        bancodados,
                                                        cstring);

                                                    // One query per resolved collection, each against
                                                    // bancodados. An empty list leaves the data source
                                                    // with no queries.
                                                    foreach (string resolvedCollectionName in collectionNames)
                                                    {
                                                        mdds.Queries.Add(new MongoDBQuery
                                                        {
                                                            DatabaseName = bancodados,
                                                            CollectionName = resolvedCollectionName
                                                        });
                                                    }

                                                    // Its text is what goes into dsto; the storage gets
                                                    // a second SaveToXml result of the same object.
                                                    XElement mongoDataSourceXml = mdds.SaveToXml();
                                                    string mongoDataSourceXmlString = mongoDataSourceXml.ToString();

                                                    dataSourceStorage.RegisterDataSource(nn, mdds.SaveToXml());
                                                    dsto[nn] = mongoDataSourceXmlString;
                                                    break;
                                                }

                                            // Oracle uses a custom string when present; otherwise
                                            // native-provider parameters with server and
                                            // credentials and no database name.
                                            case "oracle":
                                                {

                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        var oracleConnectionParameters = new OracleConnectionParameters
                                                        {
                                                            ProviderType = OracleProviderType.Native,
                                                            ServerName = servidor,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, oracleConnectionParameters);
                                                    }

                                                    break;
                                                }


                                            case "sybase":
                                                {
                                                    string usr = "";
                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        // With no string, servidor may hold "server/host":
                                                        // the text after the first '/' becomes Hostname and
                                                        // the part before it ServerName. Example:
                                                        // "srv1/ws02" gives ServerName "srv1" and Hostname
                                                        // "ws02". Without '/', Hostname stays "".
                                                        int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, "/");
                                                        if (vcp > 0)
                                                        {
                                                            usr = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                            servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                        }
                                                        var asaConnectionParameters = new AsaConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            UserName = loginn,
                                                            Password = senha,
                                                            DatabaseName = bancodados,
                                                            Hostname = usr
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, asaConnectionParameters);
                                                    }

                                                    break;
                                                }

                                            case "postgre":
                                                {
                                                    string portaconexao = "";
                                                    // Same host:port split as mysql. Here the port is
                                                    // used only when Information.IsNumeric accepts it,
                                                    // so an empty or non-numeric port falls to the
                                                    // parameters without PortNumber instead of failing
                                                    // the row.
                                                    int vcp = Microsoft.VisualBasic.Strings.InStr(servidor, ":");
                                                    if (vcp > 0)
                                                    {
                                                        portaconexao = Microsoft.VisualBasic.Strings.Mid(servidor, vcp + 1);
                                                        servidor = Microsoft.VisualBasic.Strings.Mid(servidor, 1, vcp - 1);
                                                    }
                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                    }
                                                    else if (Information.IsNumeric(portaconexao))
                                                    {
                                                        var postreeConnectionParameters = new PostgreSqlConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            PortNumber = int.Parse(portaconexao),
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, postreeConnectionParameters);
                                                    }
                                                    else
                                                    {
                                                        var postreeConnectionParameters = new PostgreSqlConnectionParameters
                                                        {
                                                            ServerName = servidor,
                                                            DatabaseName = bancodados,
                                                            UserName = loginn,
                                                            Password = senha
                                                        };
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, postreeConnectionParameters);
                                                    }

                                                    break;
                                                }

                                            // Registers an object data source named after the
                                            // connection, with no data attached in this method; it
                                            // goes only into the storage and dsto.
                                            case "mariadb":
                                                {
                                                    string mdds = nn;
                                                    DashboardObjectDataSource dds = new DashboardObjectDataSource(mdds);
                                                    dataSourceStorage.RegisterDataSource(mdds, dds.SaveToXml());
                                                    XElement ddsx = dds.SaveToXml();

                                                    string ddsString = ddsx.ToString();
                                                    dsto[nn] = ddsString;
                                                    break;
                                                }

                                            // The six ERP type labels share one path.
                                            // ErpConnectionReader.CatalogSchema returns a table
                                            // that describes the schema for this type, and
                                            // CriarObjectDataSourceComSchema turns that table into
                                            // an object data source registered under nn.
                                            case "bling":
                                            case "cobli":
                                            case "omie":
                                            case "conta azul":
                                            case "olist tiny":
                                            case "nuvemshop":
                                                {
                                                    // tipo is passed as held, with its original casing,
                                                    // together with the decrypted server, database and
                                                    // cstring values.
                                                    DataTable catalog = ErpConnectionReader.CatalogSchema(tipo, vvempresa, bas, servidor, bancodados, cstring);
                                                    DashboardObjectDataSource erpDds = CriarObjectDataSourceComSchema(nn, catalog);
                                                    dataSourceStorage.RegisterDataSource(nn, erpDds.SaveToXml());
                                                    dsto[nn] = erpDds.SaveToXml().ToString();
                                                    break;
                                                }

                                            // Same steps as the ERP group above, for this single
                                            // type label.
                                            case "beltaro - fendatra":
                                                {
                                                    DataTable catalog = ErpConnectionReader.CatalogSchema(tipo, vvempresa, bas, servidor, bancodados, cstring);
                                                    DashboardObjectDataSource erpDds = CriarObjectDataSourceComSchema(nn, catalog);
                                                    dataSourceStorage.RegisterDataSource(nn, erpDds.SaveToXml());
                                                    dsto[nn] = erpDds.SaveToXml().ToString();
                                                    break;
                                                }

                                            case "json":
                                                {
                                                    string mdds = nn;
                                                    DashboardObjectDataSource dds = new DashboardObjectDataSource(mdds);
                                                    XElement ddsx = dds.SaveToXml();
                                                    // The object data source's XML is wrapped in a
                                                    // Dashboard/DataSources document. Since ddsx had no
                                                    // parent, it is attached to the document rather than
                                                    // copied, so any change Refresh makes to that
                                                    // element is what gets registered and cached.
                                                    var document = new XDocument(
                                                        new XElement("Dashboard",
                                                            new XElement("DataSources",
                                                                ddsx)));
                                                    // JsonDashboardSchema.Refresh gets the wrapper
                                                    // document together with the company and the login.
                                                    JsonDashboardSchema.Refresh(document, bas, vvempresa, login);
                                                    dataSourceStorage.RegisterDataSource(mdds, ddsx);
                                                    dsto[nn] = ddsx.ToString();
                                                    break;
                                                }

                                            // json_nativo is built only from a custom string; when
                                            // ss is blank, the case adds nothing.
                                            case "json_nativo":
                                                {
                                                    tipo = nn;
                                                    if (!string.IsNullOrEmpty(Strings.Trim(ss)))
                                                    {
                                                        var customStringConnectionParameters = new CustomStringConnectionParameters(ss);
                                                        connectionProviderAux.AddConnectionParameter(nn, tipo, customStringConnectionParameters);
                                                        // The SqlDataSource over the same parameters is
                                                        // added to the storage and dsto only while the
                                                        // storage half is being rebuilt, even though the
                                                        // provider entry above is added in either case.
                                                        if (datasource)
                                                        {
                                                            SqlDataSource sqlDataSource = new SqlDataSource(customStringConnectionParameters);
                                                            dataSourceStorage.RegisterDataSource(nn, sqlDataSource.SaveToXml());
                                                            XElement xml = sqlDataSource.SaveToXml();
                                                            string xmlString = xml.ToString();
                                                            dsto[nn] = xmlString;
                                                        }
                                                    }
                                                    break;
                                                }

                                            // Reads only the header row of an uploaded workbook,
                                            // to give an object data source its columns. The file
                                            // is opened read-only with FileShare.ReadWrite, so a
                                            // file held open for writing elsewhere can still be
                                            // read.
                                            case "excel":
                                                {
                                                    string mdds = nn;
                                                    // ExcelDataReader on .NET Core needs the code-page
                                                    // encodings registered before it can read older
                                                    // workbook formats; each Excel case repeats the
                                                    // registration.
                                                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                                    DataTable colunas = new DataTable();
                                                    string ExcelWorkSheetName = bancodados;

                                                    // servidor is the file name under the company's
                                                    // upload folder. Example: "vendas.xlsx" for company
                                                    // "e1" gives mpathr() + "/e1/upload/vendas.xlsx". A
                                                    // missing file makes File.Open throw, and the row is
                                                    // skipped.
                                                    string excelPath = bas.mpathr() + "/" + vvempresa + "/upload/" + servidor;
                                                    using (var stream = System.IO.File.Open(excelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                    {
                                                        using (var reader = ExcelReaderFactory.CreateReader(stream))
                                                        {
                                                            // The empty do-while checks the current sheet first
                                                            // and then moves to the next until one is named as
                                                            // bancodados or none remain. With no match, the
                                                            // reader stays on the last sheet and its header is
                                                            // used.
                                                            do
                                                            {
                                                            } while (reader.Name != ExcelWorkSheetName && reader.NextResult());

                                                            // A sheet with no columns raises an exception, which
                                                            // the row's catch turns into a skipped row.
                                                            if (reader.FieldCount == 0)
                                                            {
                                                                throw new System.Exception("Planilha sem colunas");
                                                            }

                                                            // The first row is read as the header row. Its cells
                                                            // become column names, and the rest of the sheet is
                                                            // not read.
                                                            reader.Read();

                                                            for (int coli = 0; coli < reader.FieldCount; coli++)
                                                            {
                                                                string colName = reader.GetValue(coli)?.ToString();
                                                                // A blank header cell becomes COL_ plus its
                                                                // zero-based index; for example, an untitled third
                                                                // column is named COL_2.
                                                                if (string.IsNullOrWhiteSpace(colName))
                                                                {
                                                                    colName = $"COL_{coli}";
                                                                }

                                                                // Every column is typed as string and its name is
                                                                // trimmed. Two headers that end up with the same
                                                                // name make Columns.Add throw, and the row is
                                                                // skipped.
                                                                colunas.Columns.Add(colName.Trim(), typeof(string));
                                                            }

                                                        }

                                                    }
                                                    DashboardObjectDataSource dds = new DashboardObjectDataSource(mdds);
                                                    // The object data source is given a table that has
                                                    // columns but no rows before its XML is saved.
                                                    dds.DataSource = colunas;

                                                    dataSourceStorage.RegisterDataSource(nn, dds.SaveToXml());
                                                    XElement ddsx = dds.SaveToXml();

                                                    string ddsString = ddsx.ToString();
                                                    dsto[nn] = ddsString;
                                                    break;
                                                }


                                            // BigQuery rows get an empty object data source named
                                            // after the connection, the same as mariadb.
                                            case "bigquery":
                                                {
                                                    string mdds = nn;
                                                    DashboardObjectDataSource dds = new DashboardObjectDataSource(mdds);
                                                    dataSourceStorage.RegisterDataSource(mdds, dds.SaveToXml());
                                                    XElement ddsx = dds.SaveToXml();

                                                    string ddsString = ddsx.ToString();
                                                    dsto[nn] = ddsString;

                                                    break;
                                                }

                                            case "googledrive":
                                            case "excel - google drive spreadsheet":
                                                // Any exception in this case is caught and ignored
                                                // with no log or diagnostic, and the row then has no
                                                // entry.
                                                try
                                                {
                                                    string mdds = nn;

                                                    // servidor holds the worksheet name and bancodados
                                                    // the file id, which is passed through decifrar once
                                                    // more here when it is not empty.
                                                    string nomeplan = servidor;
                                                    string planilha = bancodados;
                                                    string c1 = nomeplan;
                                                    if (!string.IsNullOrEmpty(planilha))
                                                    {
                                                        planilha = bas.decifrar(planilha, false);
                                                    }

                                                    // Nothing is registered unless all three Google
                                                    // settings are present; the non-short-circuit &
                                                    // evaluates every check.
                                                    if (!String.IsNullOrEmpty(gClientID) & !String.IsNullOrEmpty(gSecret) & !String.IsNullOrEmpty(gUriRedirect))
                                                    {
                                                        // DashboardConfig gets the client settings and a
                                                        // State of the form "|company|login|module".
                                                        // Example: lempresa "e1", login "ana", module
                                                        // "vendas" gives "|e1|ana|vendas".
                                                        DashboardConfig.ClientID = gClientID;
                                                        DashboardConfig.ClientSecret = gSecret;
                                                        DashboardConfig.RedirectUri = gUriRedirect;
                                                        DashboardConfig.State = "|" + ContextManager.GetValue("lempresa") + "|" + login + "|" + modulo;
                                                        // A ustringWeb value read for the context login,
                                                        // when present, replaces servidor as the worksheet
                                                        // name.
                                                        string ustring = snull(bas.readu("ustringWeb", ContextManager.GetValue("login")), "");
                                                        if (!string.IsNullOrEmpty(ustring))
                                                        {
                                                            c1 = ustring;
                                                        }
                                                        // The Excel data source is set to the XLSX stream
                                                        // format, its FileName is the decrypted file id, and
                                                        // worksheet c1 is selected.
                                                        DashboardExcelDataSource dds = new DashboardExcelDataSource(mdds);
                                                        dds.StreamDocumentFormat = ExcelDocumentFormat.Xlsx;

                                                        dds.FileName = planilha;
                                                        dds.SourceOptions = new ExcelSourceOptions(new ExcelWorksheetSettings(c1));
                                                        // The worksheet name and the file id are also stored
                                                        // in the context, under keys such as
                                                        // "ana_vendas_e1_Vendas_Filename" and
                                                        // "ana_vendas_e1_Vendas_FileId".
                                                        ContextManager.SetValue(login + "_" + modulo + "_" + vvempresa + "_" + mdds + "_Filename", c1);
                                                        ContextManager.SetValue(login + "_" + modulo + "_" + vvempresa + "_" + mdds + "_FileId", planilha);
                                                        dataSourceStorage.RegisterDataSource(mdds, dds.SaveToXml());
                                                        XElement ddsx = dds.SaveToXml();

                                                        string ddsString = ddsx.ToString();

                                                        dsto[mdds] = ddsString;
                                                    }
                                                }
                                                catch (Exception)
                                                {

                                                }
                                                break;

                                            // CSV, XML and ODBC rows get an empty object data
                                            // source named after the connection, the same as
                                            // mariadb.
                                            case "csv":
                                            case "xml":
                                            case "odbc":
                                                {
                                                    string mdds = nn;
                                                    DashboardObjectDataSource dds = new DashboardObjectDataSource(mdds);
                                                    dataSourceStorage.RegisterDataSource(mdds, dds.SaveToXml());
                                                    XElement ddsx = dds.SaveToXml();

                                                    string ddsString = ddsx.ToString();
                                                    dsto[nn] = ddsString;
                                                    break;
                                                }
                                            // Downloads the workbook into a cache folder for the
                                            // company, then builds columns from its header row.
                                            // The two steps are guarded separately: a failed
                                            // download is logged, and the second step still uses
                                            // any file cached by an earlier call.
                                            case "excel - sharepoint":
                                                {
                                                    string nomeDataset = nn;
                                                    string nomeWorksheet = bancodados;
                                                    // Example: company "e1" and connection "Vendas" give
                                                    // mpathr() + "/e1/cache/sharepoint/Vendas.xlsx"; the
                                                    // file name comes from the connection name, not from
                                                    // the remote item.
                                                    string cacheDir = bas.mpathr() + "/" + vvempresa + "/cache/sharepoint";
                                                    string excelPath = cacheDir + "/" + nomeDataset + ".xlsx";

                                                    try
                                                    {
                                                        // For this type, cstring holds JSON. siteId, driveId
                                                        // and itemPath are read from it, and a missing
                                                        // siteId or driveId falls back to the sp- keys in
                                                        // the company's config ini. Tenant, client and
                                                        // secret come from the ini in every case.
                                                        if (!string.IsNullOrEmpty(cstring))
                                                        {
                                                            string configPath = bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini";
                                                            string tenantDecifrado = bas.decifrar(bas.cread(configPath, "sp-tenantid", "", 0));
                                                            string clientDecifrado = bas.decifrar(bas.cread(configPath, "sp-clientid", "", 0));
                                                            string secretDecifrado = bas.decifrar(bas.cread(configPath, "sp-clientsecret", "", 0));

                                                            // JObject.Parse throws on a cstring that is not
                                                            // JSON; the download catch logs it, and the cached
                                                            // file is still tried.
                                                            JObject cstr = JObject.Parse(cstring);
                                                            string siteId = cstr["siteId"]?.ToString() ?? "";
                                                            string driveId = cstr["driveId"]?.ToString() ?? "";
                                                            string itemPath = cstr["itemPath"]?.ToString() ?? "";

                                                            if (string.IsNullOrWhiteSpace(siteId))
                                                            {
                                                                siteId = bas.decifrar(bas.cread(configPath, "sp-siteid", "", 0));
                                                            }
                                                            if (string.IsNullOrWhiteSpace(driveId))
                                                            {
                                                                driveId = bas.decifrar(bas.cread(configPath, "sp-driveid", "", 0));
                                                            }

                                                            // A download is attempted only with both a tenant
                                                            // and an itemPath. Otherwise no request is made, and
                                                            // the cached file, if any, is used.
                                                            if (!string.IsNullOrEmpty(tenantDecifrado) && !string.IsNullOrEmpty(itemPath))
                                                            {
                                                                SharePointExcelService spService = new SharePointExcelService(tenantDecifrado, clientDecifrado, secretDecifrado);
                                                                if (!Directory.Exists(cacheDir))
                                                                {
                                                                    Directory.CreateDirectory(cacheDir);
                                                                }

                                                                // The asynchronous download is waited on
                                                                // synchronously, so this request and the lock it
                                                                // holds wait until the file has been written.
                                                                spService.BaixarPlanilhaAsync(siteId, driveId, itemPath, excelPath).GetAwaiter().GetResult();
                                                            }
                                                        }
                                                    }
                                                    catch (Exception exDl)
                                                    {
                                                        bas.grava_log("erro download sharepoint", exDl.Message, excelPath, 1);
                                                    }

                                                    try
                                                    {
                                                        // With no cached file, the row gets no entry and the
                                                        // miss is logged; any failure while reading the file
                                                        // is also logged instead of reaching the row's
                                                        // catch.
                                                        if (System.IO.File.Exists(excelPath))
                                                        {
                                                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                                            DataTable colunasSharepoint = new DataTable();

                                                            using (var streamSp = System.IO.File.Open(excelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                            {
                                                                using (var readerSp = ExcelReaderFactory.CreateReader(streamSp))
                                                                {
                                                                    // An empty worksheet name keeps the first sheet;
                                                                    // otherwise sheets are searched as in the excel
                                                                    // case, ending on the last one when nothing matches.
                                                                    if (!string.IsNullOrEmpty(nomeWorksheet))
                                                                    {
                                                                        do
                                                                        {
                                                                        } while (readerSp.Name != nomeWorksheet && readerSp.NextResult());
                                                                    }
                                                                    if (readerSp.FieldCount == 0)
                                                                    {
                                                                        throw new System.Exception("Planilha sem colunas");
                                                                    }

                                                                    // The first row gives the column names, with COL_
                                                                    // plus the index for blank cells, all typed as
                                                                    // string, as in the excel case.
                                                                    readerSp.Read();
                                                                    for (int colj = 0; colj < readerSp.FieldCount; colj++)
                                                                    {
                                                                        string colName = readerSp.GetValue(colj)?.ToString();
                                                                        if (string.IsNullOrWhiteSpace(colName))
                                                                        {
                                                                            colName = $"COL_{colj}";
                                                                        }
                                                                        colunasSharepoint.Columns.Add(colName.Trim(), typeof(string));
                                                                    }
                                                                }
                                                            }

                                                            // Registered under the connection name, the same key
                                                            // used for the dsto entry.
                                                            DashboardObjectDataSource ddsSharepoint = new DashboardObjectDataSource(nomeDataset);
                                                            ddsSharepoint.DataSource = colunasSharepoint;
                                                            dataSourceStorage.RegisterDataSource(nomeDataset, ddsSharepoint.SaveToXml());
                                                            XElement ddsSharepointXml = ddsSharepoint.SaveToXml();

                                                            dsto[nn] = ddsSharepointXml.ToString();
                                                        }
                                                        else
                                                        {
                                                            bas.grava_log("excel-sharepoint cache não encontrado", nomeDataset, excelPath, 1);
                                                        }
                                                    }
                                                    catch (Exception exSp)
                                                    {
                                                        bas.grava_log("erro excel-sharepoint", exSp.Message, excelPath, 1);
                                                    }
                                                    break;
                                                }

                                            // Same two-step flow as the SharePoint case, using od-
                                            // keys in the config ini and a separate cache folder.
                                            // The JSON in cstring supplies driveId and itemPath
                                            // and has no site id.
                                            case "excel - onedrive":
                                                {
                                                    string nomeDataset = nn;
                                                    string nomeWorksheet = bancodados;
                                                    string cacheDir = bas.mpathr() + "/" + vvempresa + "/cache/onedrive";
                                                    string excelPath = cacheDir + "/" + nomeDataset + ".xlsx";

                                                    try
                                                    {
                                                        if (!string.IsNullOrEmpty(cstring))
                                                        {
                                                            string configPath = bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini";
                                                            string tenantDecifrado = bas.decifrar(bas.cread(configPath, "od-tenantid", "", 0));
                                                            string clientDecifrado = bas.decifrar(bas.cread(configPath, "od-clientid", "", 0));
                                                            string secretDecifrado = bas.decifrar(bas.cread(configPath, "od-clientsecret", "", 0));

                                                            JObject cstr = JObject.Parse(cstring);
                                                            string driveId = cstr["driveId"]?.ToString() ?? "";
                                                            string itemPath = cstr["itemPath"]?.ToString() ?? "";

                                                            // A missing driveId falls back to od-driveid in the
                                                            // ini. Tenant, client and secret come from the ini
                                                            // only.
                                                            if (string.IsNullOrWhiteSpace(driveId))
                                                            {
                                                                driveId = bas.decifrar(bas.cread(configPath, "od-driveid", "", 0));
                                                            }

                                                            // As with SharePoint, a download happens only when
                                                            // both tenant and itemPath are present, and it is
                                                            // waited on synchronously while the lock is held.
                                                            if (!string.IsNullOrEmpty(tenantDecifrado) && !string.IsNullOrEmpty(itemPath))
                                                            {
                                                                OneDriveExcelService odService = new OneDriveExcelService(tenantDecifrado, clientDecifrado, secretDecifrado);
                                                                if (!Directory.Exists(cacheDir))
                                                                {
                                                                    Directory.CreateDirectory(cacheDir);
                                                                }
                                                                odService.BaixarPlanilhaAsync(driveId, itemPath, excelPath).GetAwaiter().GetResult();
                                                            }
                                                        }
                                                    }
                                                    catch (Exception exDl)
                                                    {
                                                        bas.grava_log("erro download onedrive", exDl.Message, excelPath, 1);
                                                    }

                                                    try
                                                    {
                                                        // The header step runs even when the download was
                                                        // skipped or failed, using any file already in the
                                                        // cache folder.
                                                        if (System.IO.File.Exists(excelPath))
                                                        {
                                                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                                            DataTable colunas = new DataTable();

                                                            using (var stream = System.IO.File.Open(excelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                            {
                                                                using (var reader = ExcelReaderFactory.CreateReader(stream))
                                                                {
                                                                    if (!string.IsNullOrEmpty(nomeWorksheet))
                                                                    {
                                                                        do
                                                                        {
                                                                        } while (reader.Name != nomeWorksheet && reader.NextResult());
                                                                    }
                                                                    if (reader.FieldCount == 0)
                                                                    {
                                                                        throw new System.Exception("Planilha sem colunas");
                                                                    }

                                                                    reader.Read();
                                                                    for (int coli = 0; coli < reader.FieldCount; coli++)
                                                                    {
                                                                        string colName = reader.GetValue(coli)?.ToString();
                                                                        if (string.IsNullOrWhiteSpace(colName))
                                                                        {
                                                                            colName = $"COL_{coli}";
                                                                        }
                                                                        colunas.Columns.Add(colName.Trim(), typeof(string));
                                                                    }
                                                                }
                                                            }

                                                            DashboardObjectDataSource dds = new DashboardObjectDataSource(nomeDataset);
                                                            dds.DataSource = colunas;
                                                            dataSourceStorage.RegisterDataSource(nomeDataset, dds.SaveToXml());
                                                            XElement ddsx = dds.SaveToXml();

                                                            dsto[nn] = ddsx.ToString();
                                                        }
                                                        else
                                                        {
                                                            bas.grava_log("excel-onedrive cache não encontrado", nomeDataset, excelPath, 1);
                                                        }
                                                    }
                                                    catch (Exception exOd)
                                                    {
                                                        bas.grava_log("erro excel-onedrive", exOd.Message, excelPath, 1);
                                                    }
                                                    break;
                                                }
                                            // Uses a refresh token kept encrypted in the config
                                            // ini. The download block runs only when cstring is
                                            // set; the header step runs in every case, on whatever
                                            // file is in the cache folder.
                                            case "excel - onedrive pessoal":
                                                {
                                                    string nomeDataset = nn;
                                                    string nomeWorksheet = bancodados;
                                                    // Example: company "e1" and connection "Vendas" give
                                                    // mpathr() +
                                                    // "/e1/cache/onedrive-pessoal/Vendas.xlsx".
                                                    string cacheDir = bas.mpathr() + "/" + vvempresa + "/cache/onedrive-pessoal";
                                                    string excelPath = cacheDir + "/" + nomeDataset + ".xlsx";

                                                    if (!string.IsNullOrEmpty(cstring))
                                                    {
                                                        try
                                                        {
                                                            var configPath = bas.mpath(vvempresa) + "/TXTs/" + "config_" + vvempresa + ".ini";
                                                            var clientId = bas.decifrar(bas.cread(configPath, "odpessoal-clientid", "", 0));
                                                            var clientSecret = bas.decifrar(bas.cread(configPath, "odpessoal-clientsecret", "", 0));
                                                            var redirectUri = bas.decifrar(bas.cread(configPath, "odpessoal-redirecturi", "", 0));
                                                            var refreshToken = bas.decifrar(bas.cread(configPath, "odpessoal-refreshtoken", "", 0));

                                                            // With no refresh token stored, no request is made,
                                                            // and a log line says that authorization via
                                                            // /OneDrivePersonalRedirect has to happen first.
                                                            if (!string.IsNullOrEmpty(refreshToken))
                                                            {
                                                                JObject cstr = JObject.Parse(cstring);
                                                                string itemPath = cstr["itemPath"]?.ToString() ?? "";

                                                                if (!string.IsNullOrEmpty(itemPath))
                                                                {
                                                                    var oneDrivePersonalService = new OneDrivePersonalService(clientId, clientSecret, redirectUri);
                                                                    // Exchanging the refresh token returns an access
                                                                    // token and a new refresh token; the call is waited
                                                                    // on synchronously.
                                                                    var (accessToken, novoRefreshToken) = oneDrivePersonalService.RefreshAccessTokenAsync(refreshToken).GetAwaiter().GetResult();
                                                                    // Both tokens are encrypted with Cifra and written
                                                                    // to the ini before the download, so the newer
                                                                    // refresh token is kept even if the download then
                                                                    // fails.
                                                                    bas.cwrite(configPath, "odpessoal-accesstoken", bas.Cifra(accessToken), bas.mpath(vvempresa) + "/TXTs/");
                                                                    bas.cwrite(configPath, "odpessoal-refreshtoken", bas.Cifra(novoRefreshToken), bas.mpath(vvempresa) + "/TXTs/");

                                                                    if (!Directory.Exists(cacheDir))
                                                                    {
                                                                        Directory.CreateDirectory(cacheDir);
                                                                    }

                                                                    // Downloads the file named by itemPath with the
                                                                    // fresh access token into the cache path.
                                                                    oneDrivePersonalService.BaixarPlanilhaAsync(accessToken, itemPath, excelPath).GetAwaiter().GetResult();
                                                                }
                                                                else
                                                                {
                                                                    bas.grava_log("excel-onedrive-pessoal itemPath vazio em cstring", nomeDataset, "", 1);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The config path is logged so it is clear which ini
                                                                // lacks the token.
                                                                bas.grava_log("excel-onedrive-pessoal sem refreshtoken - authorize primeiro via /OneDrivePersonalRedirect", nomeDataset, configPath, 1);
                                                            }
                                                        }
                                                        catch (Exception exDl)
                                                        {
                                                            bas.grava_log("erro download inicial onedrive-pessoal", exDl.Message, excelPath, 1);
                                                        }
                                                    }

                                                    try
                                                    {
                                                        // Same header reading as the other cached workbook
                                                        // cases; a missing file is logged and leaves the row
                                                        // without an entry.
                                                        if (System.IO.File.Exists(excelPath))
                                                        {
                                                            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                                            DataTable colunas = new DataTable();

                                                            using (var stream = System.IO.File.Open(excelPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                                            {
                                                                using (var reader = ExcelReaderFactory.CreateReader(stream))
                                                                {
                                                                    if (!string.IsNullOrEmpty(nomeWorksheet))
                                                                    {
                                                                        do
                                                                        {
                                                                        } while (reader.Name != nomeWorksheet && reader.NextResult());
                                                                    }
                                                                    if (reader.FieldCount == 0)
                                                                    {
                                                                        throw new System.Exception("Planilha sem colunas");
                                                                    }

                                                                    reader.Read();
                                                                    for (int coli = 0; coli < reader.FieldCount; coli++)
                                                                    {
                                                                        string colName = reader.GetValue(coli)?.ToString();
                                                                        if (string.IsNullOrWhiteSpace(colName))
                                                                        {
                                                                            colName = $"COL_{coli}";
                                                                        }
                                                                        colunas.Columns.Add(colName.Trim(), typeof(string));
                                                                    }
                                                                }
                                                            }

                                                            DashboardObjectDataSource dds = new DashboardObjectDataSource(nomeDataset);
                                                            dds.DataSource = colunas;
                                                            dataSourceStorage.RegisterDataSource(nomeDataset, dds.SaveToXml());
                                                            XElement ddsx = dds.SaveToXml();

                                                            dsto[nn] = ddsx.ToString();
                                                        }
                                                        else
                                                        {
                                                            bas.grava_log("excel-onedrive-pessoal cache não encontrado", nomeDataset, excelPath, 1);
                                                        }
                                                    }
                                                    catch (Exception exOd)
                                                    {
                                                        bas.grava_log("erro excel-onedrive-pessoal", exOd.Message, excelPath, 1);
                                                    }
                                                    break;
                                                }

                                        }

                                        // Logged only for rows that got past the type check. For
                                        // cases that replaced tipo, the type field shows the
                                        // connection name.
                                        DashboardRequestDiagnostics.Write("connections.item.done", new { index = i, name = nn, type = tipo });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reports the failing row's index with the exception; the loop
                                    // then continues with the next row.
                                    DashboardRequestDiagnostics.Write("connections.row-exception", new { index = i }, ex);
                                    string mmm = i.ToString();
                                }
                            }
                        }
                    }

                    // Both halves are written back even when they came from the cache, and the
                    // scope key is stored last, so the next call with the same key material reuses
                    // them. Anything a skipped or failed row did not add stays missing until the
                    // scope changes.
                    if (!_desativarCachesDashboard)
                    {
                        // Uses the same TypeNameHandling.All setting as the read at the top, so
                        // the parameter objects keep their concrete types when read back.
                        string connectionProviderAuxString = JsonConvert.SerializeObject(connectionProviderAux, Formatting.None,
                            new JsonSerializerSettings
                            {
                                TypeNameHandling = TypeNameHandling.All
                            });

                        ContextManager.SetValue("nn", connectionProviderAuxString);

                        // dsto is written with System.Text.Json and the provider with Json.NET;
                        // each one is read back at the top by the same library that wrote it.
                        string dstoString = System.Text.Json.JsonSerializer.Serialize(dsto);
                        ContextManager.SetValue("dsto", dstoString);
                        ContextManager.SetValue("conexoes_cache_escopo", cacheKey);
                    }

                    // The audit module's SQLite connection audcon is added after the cache write,
                    // so it never lands in "nn" or "dsto" and is added again on every call, both
                    // to the provider and as a named SqlDataSource in the storage.
                    if (modulo == "AuditoriaAcesso")
                    {
                        // A relative path, resolved against the process working directory when the
                        // connection is opened.
                        string connectionFile = "../BIWebIAdb/estatistica.db";
                        var customStringConnectionParameters = new CustomStringConnectionParameters("XpoProvider=SQLite;Data Source=" + connectionFile);
                        connectionProviderAux.AddConnectionParameter("audcon", "audcon", customStringConnectionParameters);
                        SqlDataSource sqlDataSource = new SqlDataSource(customStringConnectionParameters)
                        {
                            Name = "audcon"
                        };
                        dataSourceStorage.RegisterDataSource("audcon", sqlDataSource.SaveToXml());
                    }

                    DashboardRequestDiagnostics.Write("connections.configurator.before");
                    // The storage is set first and the provider second; both hold everything
                    // gathered above, including audcon for the audit module.
                    configurator.SetDataSourceStorage(dataSourceStorage);
                    DashboardRequestDiagnostics.Write("connections.configurator.storage-ready");
                    configurator.SetConnectionStringsProvider(connectionProviderAux);
                    DashboardRequestDiagnostics.Write("connections.configurator.provider-ready");

                    // providerKeys lists the names in the provider; storageKeys comes from dsto,
                    // so it leaves out audcon and any source registered without a dsto entry.
                    DashboardRequestDiagnostics.Write("connections.ready", new
                    {
                        providerKeys = connectionProviderAux?.GetConnectionDescriptions()?.Keys.ToArray(),
                        storageKeys = dsto?.Keys.ToArray()
                    });

                    // modulos.ini can list, under the key modulo_dashid_offline, the
                    // comma-separated names of data sources kept offline; a blank value skips this
                    // block.
                    string dash_offline = bas.read(bas.mpath("") + "/" + vvempresa + "/" + "modulos.ini", modulo + "_" + dashid + "_offline", "", vvempresa);
                    if (!string.IsNullOrEmpty(Strings.Trim(dash_offline)))
                    {
                        // This path starts from the process working directory, while the filter
                        // step above builds its path from mpathr().
                        string file2 = System.IO.Directory.GetCurrentDirectory().Replace("\\", "/") + "/" + vvempresa + "/intranet/" + modulo + "/DashboardWeb/" + dashid + ".xml";
                        Dashboard d1 = new Dashboard();
                        if (System.IO.File.Exists(file2))
                        {
                            d1.LoadFromXml(file2);
                            // Split on ',' keeps spaces, so "A, B" yields "A" and " B", and
                            // Contains compares names exactly.
                            string[] offlineDs = dash_offline.Split(",");
                            int ver = 0;
                            // Walks every data source in the dashboard; SQL sources are checked
                            // against the offline list, while object sources are not.
                            foreach (var di in d1.DataSources)
                            {
                                if (di is DashboardSqlDataSource)
                                {
                                    DashboardSqlDataSource d = (DashboardSqlDataSource)di;

                                    if (offlineDs.Contains(d.Name))
                                    {
                                        // Queries[0] throws when a listed SQL source has no
                                        // queries, and the outer catch takes over.
                                        string qr = d.Queries[0].Name;

                                        // The extr part that temustring returns for the query name
                                        // is inserted into the file name.
                                        string tqr = temustring(qr).extr;
                                        // Example: source "S", extr "x", module "vendas",
                                        // dashboard "7" gives mpathr() +
                                        // "/e1/intranet/vendas/dados_offline/Sx_7.dat".
                                        string datasetFilename = bas.mpathr() + "/" + vvempresa + "/intranet/" + modulo + "/dados_offline/" + d.Name + tqr + "_" + dashid + ".dat";
                                        System.IO.File.Exists(datasetFilename);
                                        // ver counts matches, so only the first listed SQL source
                                        // reaches the FileInfo step.
                                        if (ver == 0)
                                        {
                                            ver += 1;
                                            FileInfo fileInfo = new FileInfo(datasetFilename);
                                        }
                                    }
                                }
                                else if (di is DashboardObjectDataSource)
                                {
                                    DashboardObjectDataSource d = (DashboardObjectDataSource)di;
                                    // Object source files have no query part in their name; source
                                    // "O" on dashboard "7" gives dados_offline/O_7.dat.
                                    string datasetFilename = bas.mpathr() + "/" + vvempresa + "/intranet/" + modulo + "/dados_offline/" + d.Name + "_" + dashid + ".dat";
                                    if (System.IO.File.Exists(datasetFilename))
                                    {
                                        FileInfo fileInfo = new FileInfo(datasetFilename);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception outside a row's own catch ends up here. It is reported with
                    // the exception, and the configurator calls that follow the failure point are
                    // not made.
                    DashboardRequestDiagnostics.Write("connections.exception", null, ex);
                    string msg = ex.Message;
                }
                // Reached after success and after a caught exception alike; only the
                // missing-session path returns something else.
                return "";
            }
        }

    }
}
