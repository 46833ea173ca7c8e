/*
 * Builds the report designer page for one company and module, and wires its data sources to
 * connections stored in a `conexoes` table. `Report` resolves login, company and module, and
 * checks that the module folder stays under the company intranet folder. It then sets the culture,
 * loads or creates the first stored `.repx` layout and fills its parameters from the query string.
 * `carrega_models` is called once with an empty name to register every connection of the company,
 * and again per `SqlDataSource` to get that connection's parameters. Those parameters go into
 * `ReportDataConnectionStore` under a fresh GUID name, and each data source, in the model and
 * inside the report, is swapped for a copy that carries only that name. For ODBC connections the
 * rows come from an `odbc.memo` SQL file written to an XML file under `temp`; `Submit` reruns that
 * SQL with posted parameter values, relying on the `modulo`, `conexao` and `conexao_nome` values
 * that `Report` left in `ContextManager`.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Data;
using DevExpress.DataAccess.Sql;
using DevExpress.Xpo.DB;
using DevExpress.DataAccess.ConnectionParameters;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Helpers called without a receiver (`mpathr`, `grava_log`, `Session`, `ExecutaSQLDataTable`,
    /// `cread` and others), and the `modulo` member written in `carrega_models`, are not declared
    /// in this class and so come from `BaseController` or its ancestors.
    /// </summary>
    public class ReportController : BaseController
    {

        /// <summary>
        /// Passed into every `CustomReportStorageWebExtension` this controller creates, so the
        /// storage can reach the current request.
        /// </summary>
        private IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Shared across requests; it holds the data-source dictionary per login, company and
        /// module, and the whole designer model per `ctx` value.
        /// </summary>
        private IMemoryCache _cache;
        public ReportController(IHttpContextAccessor httpContextAccessor, IMemoryCache cache)
        {
            _httpContextAccessor = httpContextAccessor;
            _cache = cache;
        }

        /// <summary>
        /// Any exception inside the outer try is logged and the view is still returned, with
        /// whatever model was built up to that point, possibly without a report and with an empty
        /// `DataSources` dictionary.
        /// </summary>
        [HttpGet("Report")]
        public IActionResult Report()
        {
            var model = new ReportDesignerModelWithDataSources();
            model.DataSources = new Dictionary<string, object>();
            try
            {

                // Missing context values become empty strings, so the equality test on `modulo`
                // below works and the path concatenations get an empty segment.
                var lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                var login = ContextManager.GetValue("login") ?? string.Empty;
                var modulo = ContextManager.GetValue("modulo") ?? string.Empty;
                // The query string is used only when the context holds no module. If the query has
                // no `modulo` either, the value is null, which string concatenation treats like an
                // empty segment.
                if (modulo == "") modulo = Request.Query["modulo"];
                // A dummy child `x` is appended so the module folder itself is tested as a path
                // inside the intranet folder. For example, `modulo` `../../other` resolves outside
                // and the request gets 400, while an empty module yields `.../intranet//x`, which
                // normalizes to `.../intranet/x` and passes.
                if (!CaminhoDentroDaPasta(mpathr() + "/" + lempresa + "/intranet", mpathr() + "/" + lempresa + "/intranet/" + modulo + "/x")) return BadRequest();
                // Stored only after the folder check, so `Submit` later reads the same validated
                // module.
                ContextManager.SetValue("modulo", modulo);

                ViewBag.login = login;
                // `Mid` with start 2 drops the first character of the configured value, turning
                // the default `./SystemImages/favicon.ico` into `/SystemImages/favicon.ico`.
                ViewBag.vicon = Microsoft.VisualBasic.Strings.Mid(cread(mpathr() + "//config_imagens.ini", "icon_abas", "./SystemImages/favicon.ico", 0), 2);

                // Falls back to `config.ini` when `config_imagens.ini` gave nothing usable,
                // including a one-character value that `Mid` reduced to an empty string.
                if (ViewBag.vicon == "")
                {
                    ViewBag.vicon = Microsoft.VisualBasic.Strings.Trim(cread(mpathr() + "/config.ini", "icon_abas", "SystemImages/favicon.ico", 0));
                }

                // A per-request dictionary of login, company, module and `ctx`; `ctx` is taken
                // from `ViewBag` only if something already set it, otherwise it is empty.
                HttpContext.Items["ReportContext"] = new Dictionary<string, string>
                {
                    { "login", login },
                    { "lempresa", lempresa },
                    { "modulo", modulo },
                    { "ctx", ViewBag.ctx != null ? ViewBag.ctx.ToString() : "" }
                };
                // `modo` is read from the query string and handed to the view unchanged.
                ViewBag.modo = Request.Query["modo"];
                // The language is chosen in order: the login-specific `<login>__language` key in
                // `modulos.ini` (through `selidioma`), then the session `idioma` value, then the
                // general `language` key under `mpath("")`, and finally `pt-BR`.
                var idioma = selidioma(Microsoft.VisualBasic.Strings.Trim(read(mpathr() + "/modulos.ini", login + "__language", "", null, 0, null)));
                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(Session("idioma"))) && string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(idioma)))
                {
                    idioma = Session("idioma");
                }
                if (idioma == null || string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(idioma)))
                {
                    var lang = Microsoft.VisualBasic.Strings.Trim(read(mpath("") + "/modulos.ini", "language", "", null, 0, null));
                    if (!string.IsNullOrEmpty(lang))
                        idioma = selidioma(lang);
                    else
                        idioma = "pt-BR";
                }

                // An unknown culture name makes the `CultureInfo` calls throw; the catch then sets
                // `pt-BR` for both cultures. Only the current thread is affected.
                try
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(idioma);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(idioma);
                }
                catch
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                }

                // Ensures the module folder exists before the storage lists it and before a blank
                // report may be saved into it.
                if (!Directory.Exists(mpathr() + "/" + lempresa + "/intranet/" + modulo))
                {
                    Directory.CreateDirectory(mpathr() + "/" + lempresa + "/intranet/" + modulo);
                }

                // The folder path is stored with a trailing slash, in the same form the storage
                // receives.
                ContextManager.SetValue("pastarelatorios", mpathr() + "/" + lempresa + "/intranet/" + modulo + "/");
                // This storage instance is used only to list the stored reports; the keys of
                // `GetUrls` are report names, and the first one is opened.
                var reportStore = new AspNetCoreReportingDialogCustomization.Services.CustomReportStorageWebExtension(_httpContextAccessor, mpathr() + "/" + lempresa + "/intranet/" + modulo + "/");
                var repositoryUrls = reportStore.GetUrls();
                // A null listing is logged together with the folder that was searched.
                if (repositoryUrls == null)
                {
                    grava_log("report url null: ", mpathr() + "/" + lempresa + "/intranet/" + modulo + "/", "", 0);
                }
                // With no stored reports this is null, so the path below becomes `<folder>/.repx`,
                // which normally does not exist and leads to the blank `report1` branch.
                var firstReportName = repositoryUrls.Keys.ElementAtOrDefault(0);
                /////////////////// CARREGAR RELATÓRIO 
                estat("Relatorio", Session("modulo"), Session("login"), Session("modulo"));
                //Aqui a gente valida se o relatorio existe
                var filePath = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/" + firstReportName + ".repx";

                // An existing layout is loaded from disk. Otherwise a blank report named `report1`
                // is created and saved immediately, so the storage lists it on the next visit.
                if (System.IO.File.Exists(filePath))
                {
                    model.Report = DevExpress.XtraReports.UI.XtraReport.FromFile(filePath, true);
                }
                else
                {
                    model.Report = new DevExpress.XtraReports.UI.XtraReport();
                    model.Report.DisplayName = "report1";
                    filePath = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/report1.repx";
                    model.Report.SaveLayoutToXml(filePath);
                }

                //Aqui a gente carrega os valores de parametros recebidos
                foreach (Parameter param in model.Report.Parameters)
                {

                    // A report parameter takes the query-string value of the same name only when
                    // that value is non-empty, and it is always assigned as a string.
                    var valorDaRequisicao = Request.Query[param.Name];
                    if (!string.IsNullOrEmpty(valorDaRequisicao))
                    {
                        param.Value = valorDaRequisicao.ToString();
                    }
                }
                //Aqui a gente valida a storage do repositorio dos relatorios
                DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension.RegisterExtensionGlobal(new AspNetCoreReportingDialogCustomization.Services.CustomReportStorageWebExtension(_httpContextAccessor, mpathr() + "/" + lempresa + "/intranet/" + modulo + "/"));
                // With an empty connection name, this walks every connection row of the company
                // and adds one data source per name to `model.DataSources`; the ODBC path may also
                // set the report's own data source. The return value is not needed here.
                carrega_models("", lempresa, login, model);

                // Maps each data-source name, compared case-insensitively, to the generated
                // connection name that replaces it.
                var reportDataSourcesMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Captura o que está hardcoded no relatório (sem mutar a coleção enquanto itera)
                foreach (var entry in model.DataSources.ToArray())
                {
                    // Only `SqlDataSource` entries are rewritten. The second `carrega_models` call
                    // filters the table by this name and returns the parameters of the first
                    // matching row that produces any.
                    if (entry.Value is SqlDataSource sds)
                    {
                        // Gera dinamicamente o connection name + parâmetros
                        var dynamicParams = carrega_models(entry.Key, lempresa, login, model);
                        if (dynamicParams != null)
                        {
                            // The `N` format gives 32 hex digits without dashes. A new name is
                            // made on each request, and the connection parameters are handed to
                            // `ReportDataConnectionStore` under it for two hours along with the
                            // original name.
                            var uniqueName = Guid.NewGuid().ToString("N");
                            reportDataSourcesMapping[entry.Key] = uniqueName;

                            ReportDataConnectionStore.Set(
                                uniqueName,
                                dynamicParams,
                                TimeSpan.FromHours(2),
                                entry.Key);

                            // The model entry is replaced by a copy that keeps the name, queries
                            // and schema but refers to the connection only by the generated name.
                            model.DataSources[entry.Key] = CriarFonteSomenteComNome(sds, uniqueName);
                            grava_log("relat model datasource", "nome=" + entry.Key + "; connection=" + uniqueName, "", 0);
                        }
                    }
                }

                // `resolveAll: true` also collects data sources bound inside bands and subreports
                // of the loaded layout, not only the report's root `DataSource`.
                IEnumerable<object> dataSourcesFromReport = DevExpress.XtraReports.DataSourceManager.GetDataSources(model.Report, resolveAll: true);

                foreach (var ds in dataSourcesFromReport)
                {
                    if (ds is not SqlDataSource sqlDataSource)
                        continue;

                    // SQLite sources keep their file and password in a freshly created parameter
                    // object and are not mapped to a generated name.
                    if (sqlDataSource.ConnectionParameters is SQLiteConnectionParameters sqliteParams)
                    {
                        // Recria os parâmetros SQLite com o mesmo arquivo e senha
                        sqlDataSource.ConnectionParameters = new SQLiteConnectionParameters
                        {
                            FileName = sqliteParams.FileName,
                            Password = sqliteParams.Password
                        };
                    }
                    else
                    {
                        // When the exact name is not a model key, one trailing `1` is stripped
                        // before the lookup. For example, `vendas1` looks up `vendas`, and `x11`
                        // looks up `x1`.
                        var originalName = model.DataSources.ContainsKey(sqlDataSource.Name)
                            ? sqlDataSource.Name
                            : Regex.Replace(sqlDataSource.Name, "1$", "");

                        if (reportDataSourcesMapping.TryGetValue(originalName, out var connectionName))
                        {
                            var newDataSource = CriarFonteSomenteComNome(sqlDataSource, connectionName);
                            // Every reference to the embedded source in the report is redirected
                            // to the name-only copy.
                            DevExpress.XtraReports.DataSourceManager.ReplaceDataSource(model.Report, sqlDataSource, newDataSource, resolveAll: true);
                            grava_log("relat report datasource", "nome=" + originalName + "; connection=" + connectionName, "", 0);
                        }
                    }
                }

                // The view also gets the model through `ViewBag`.
                ViewBag.model = model;

                // For example, login `user1`, company `emp1` and module `fin` give the key
                // `ReportDataSources_user1_emp1_fin`. The dictionary is cached for two hours.
                var cacheKey = $"ReportDataSources_{login}_{lempresa}_{modulo}";
                _cache.Set(cacheKey, model.DataSources, TimeSpan.FromHours(2));
                return View(model);
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; the model returned below may be partial.
                grava_log("Erro ao ler conexao: ", ex.Message, "", 0);
            }


            return View(model);
        }


        /// <summary>
        /// Cria um novo SqlDataSource com o nome de conexão informado,
        /// copiando o nome, o schema e as queries da origem.
        /// </summary>
        private static SqlDataSource CriarFonteSomenteComNome(SqlDataSource origem, string connectionName)
        {
            // The constructor that takes a string sets only a connection name, so no server, user
            // or password travels with the copy. Copying the serialized result schema keeps the
            // field list available without opening a connection.
            var ds = new SqlDataSource(connectionName)
            {
                Name = origem.Name,
                ResultSchemaSerializable = origem.ResultSchemaSerializable
            };

            // Sources without queries yield a copy with none.
            if (origem.Queries.Count > 0)
            {
                ds.Queries.AddRange(origem.Queries.Cast<SqlQuery>());
            }

            return ds;
        }

        /// <summary>
        /// Carrega e registra os datasources de conexões via config e Session/ViewBag.
        /// </summary>
        private DataConnectionParametersBase? carrega_models(string conection, string lempresa, string login, ReportDesignerModelWithDataSources model)
        {
            // Two modes. With an empty `conection`, every row is turned into a data source in
            // `model.DataSources` (first name wins) and the method returns null. With a name, only
            // rows of that name are read, and the parameters of the first row that produces any
            // are returned. The member `modulo` is overwritten here from the session.
            modulo = Session("modulo");
            var where = "";
            // Single quotes are doubled so the name stays one SQL literal; for example, `d'ouro`
            // becomes `'d''ouro'`.
            if (!string.IsNullOrEmpty(conection))
            {
                where = " and nome='" + conection.Replace("'", "''") + "'";
            }
            // The table is queried through `fconexaocon()` as SQLite. A null or empty result skips
            // the loop and returns null.
            var dt = ExecutaSQLDataTable("Select * from conexoes where empresa='" + lempresa?.Replace("'", "''") + "'" + where, fconexaocon(), "sqlite");
            if (dt != null && dt.Rows.Count > 0)
            {
                for (var i = 0; i <= dt.Rows.Count - 1; i++)
                {
                    // An exception in one row is logged with its full text, and the loop continues
                    // with the next row.
                    try
                    {
                        var pnome = snull(dt.Rows[i]["nome"]);
                        // Rows without a name are skipped entirely.
                        if (string.IsNullOrEmpty(pnome))
                        {
                            continue;
                        }

                        DataConnectionParametersBase? connectionParameters = null;
                        // Every stored column goes through `decifrar` before use, except `senha`
                        // when it is substituted into `cstring` below, where the raw column value
                        // is used.
                        var pservidor = decifrar(snull(dt.Rows[i]["servidor"]));
                        var pusuario = decifrar(snull(dt.Rows[i]["usuario"]));
                        var plogin = decifrar(snull(dt.Rows[i]["login"]));
                        var psenha = decifrar(snull(dt.Rows[i]["senha"]));
                        var ptipo = decifrar(snull(dt.Rows[i]["tipo"]));
                        var pdatasource = decifrar(snull(dt.Rows[i]["datasource"]));

                        // `texcecao` is read per login and is used below to decide whether the
                        // user-level string applies to the current module.
                        var texcecao = snull(readu("texcecao", login));
                        var pstring = decifrar(snull(reademp("empstring", lempresa)));
                        var pstringu = decifrar(snull(readu("ustring", login)));
                        var pstringpass = snull(reademp("empsenhastring", lempresa));
                        // Precedence of the connection string: the row's `cstring` with `#senha#`
                        // replaced by the raw `senha` column; then, if set, the company-wide
                        // `empstring` with line breaks turned into spaces and `#senha#` replaced
                        // by `empsenhastring`; then the user's `ustring`, unless the module is
                        // excepted.
                        var cstring = decifrar(snull(dt.Rows[i]["cstring"]));
                        cstring = cstring.Replace("#senha#", snull(dt.Rows[i]["senha"]));
                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(pstring)))
                        {
                            pstring = pstring.Replace('\r', ' ');
                            pstring = pstring.Replace('\n', ' ');
                            cstring = pstring;
                            cstring = cstring.Replace("#senha#", pstringpass);
                        }

                        // `Contains` is a plain substring test; for example, `texcecao`
                        // `vendas;compras` with module `compras` keeps the company or row string.
                        if (pstringu != "" && !texcecao.Contains(modulo))
                        {
                            cstring = pstringu;
                        }

                        // Only the connection whose name matches the session `nomeConexao` has its
                        // database and server switched to the session values.
                        if (pnome == Session("nomeConexao"))
                        {
                            if (!string.IsNullOrEmpty(Session("nomebanco")))
                            {
                                cstring = trocabanco(cstring, Session("nomebanco"));
                            }

                            if (!string.IsNullOrEmpty(Session("nomeservidor")))
                            {
                                cstring = trocaservidor(cstring, Session("nomeservidor"));
                            }
                        }

                        // A non-empty string leads to the ODBC file path or a custom-string
                        // source. An empty one builds typed parameters from server, login,
                        // password and database according to `tipo`.
                        if (cstring != "")
                        {
                            try
                            {
                                var encontrou = false;
                                var newsql = "";

                                // tentativa de carregar SQL odbc externo
                                ////RESTRINGIR SOMENTE PARA ODBC

                                var odbcSql = $@"{mpath("")}/TXTs/{Session("modulo")}/odbc.memo";
                                // The ODBC path needs both the memo file under `TXTs/<session
                                // modulo>` and a decoded `tipo` exactly equal to `ODBC`. Lines are
                                // joined with surrounding spaces and then trimmed, so `select *`
                                // and `from t` become `select *   from t`.
                                if (System.IO.File.Exists(odbcSql) && ptipo == "ODBC")
                                {
                                    System.IO.StreamReader file = new System.IO.StreamReader(odbcSql);
                                    while (file.Peek() != -1)
                                    {
                                        newsql += " " + file.ReadLine() + " ";
                                    }
                                    file.Close();

                                    newsql = newsql.Trim();

                                    // Each `#Name#` token is replaced by the current value of the
                                    // report parameter of that name, unwrapped by
                                    // `ObterValorParametro`, with single quotes doubled; for
                                    // example, `#ano#` with value 5 becomes `5`. Tokens without a
                                    // matching parameter stay in the SQL.
                                    foreach (var param in model.Report.Parameters)
                                    {
                                        var paramToken = "#" + param.Name + "#";
                                        var paramValue = (ObterValorParametro(param.Value)?.ToString() ?? "").Replace("'", "''");
                                        if (newsql.Contains(paramToken))
                                        {
                                            newsql = newsql.Replace(paramToken, paramValue);
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(newsql))
                                    {
                                        // The result table is named after the connection and
                                        // written to `temp/<modulo>_<ctx>.xml`, which the data
                                        // source below reads through
                                        // `XmlFileConnectionParameters`.
                                        var outputFile = $"{mpathr()}/temp/{modulo}_{ViewBag.ctx}.xml";
                                        var dt1 = ExecutaSQLDataTable(newsql, cstring, "odbc");


                                        grava_log("dt", dt1 != null ? dt1.Rows.Count.ToString() : "null", "", 0);
                                        if (dt1 != null)
                                        {
                                            dt1.TableName = pnome;
                                            dt1.WriteXml(outputFile);
                                        }


                                        // The XML-file source is built even when the query
                                        // returned null, and it then reads whatever file exists at
                                        // that path.
                                        var ds = new DevExpress.DataAccess.Sql.SqlDataSource(new DevExpress.DataAccess.ConnectionParameters.XmlFileConnectionParameters(outputFile));
                                        connectionParameters = ds.ConnectionParameters;

                                        //criar conexao e query com as colunas
                                        if (dt1 != null)
                                        {
                                            // The query selects every result column from a table
                                            // named after the connection. Rebuilding the schema
                                            // lets the designer list those fields.
                                            var cols = dt1.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                                            var query = SelectQueryFluentBuilder.AddTable(pnome)
                                                .SelectColumns(cols)
                                                .Build(pnome);
                                            ds.Queries.Add(query);
                                            ds.RebuildResultSchema();
                                        }

                                        // For example, name `vendas1`, login `user1`, company
                                        // `emp1` and module `fin` give `vendas_user1_emp1_fin`.
                                        ds.ConnectionName = Regex.Replace(pnome, "1$", "") + "_" + login + "_" + lempresa + "_" + modulo;
                                        ds.Name = pnome;
                                        encontrou = true;
                                        if (!model.DataSources.ContainsKey(pnome))
                                        {
                                            model.DataSources.Add(pnome, ds);
                                        }
                                        // The ODBC source also becomes the report's own data
                                        // source, with `DataMember` set to the table name; when
                                        // several ODBC rows run, the last one wins.
                                        model.Report.DataSource = ds;
                                        model.Report.DataMember = pnome;
                                    }

                                    // These values are read back by `Submit`. They are set
                                    // whenever the memo file exists for an ODBC row, even if the
                                    // SQL turned out empty.
                                    ContextManager.SetValue("conexao", cstring);
                                    ContextManager.SetValue("conexao_nome", pnome);

                                    // The whole model is cached under `report_model_<ctx>` for 60
                                    // minutes.
                                    _cache.Set(string.Format("report_model_{0}", (object)ViewBag.ctx), model, TimeSpan.FromMinutes(60));
                                }

                                // `encontrou` stays false for non-ODBC rows, a missing memo file
                                // or empty SQL, and those cases fall through to a custom-string
                                // source.
                                if (!encontrou)
                                {
                                    // monta string com Xpo Provider
                                    cstring = PrepararCustomStringMySqlParaXpo(cstring, ptipo);

                                    if (cstring.Contains("XpoProvider=MySql", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The MySQL XPO provider is registered before any
                                        // parameters that name it are created.
                                        MySqlConnectionProvider.Register();
                                    }
                                    connectionParameters = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(cstring);
                                    var ds1 = new DevExpress.DataAccess.Sql.SqlDataSource(connectionParameters);
                                    ds1.Name = pnome;
                                    if (!model.DataSources.ContainsKey(pnome))
                                    {
                                        model.DataSources.Add(pnome, ds1);
                                    }

                                    // Named mode returns here. In the ODBC path it does not; its
                                    // XML parameters reach the check at the end of the row.
                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return connectionParameters;
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // A failure here is only logged. `connectionParameters` keeps
                                // whatever was assigned before the exception, and the row still
                                // reaches the final named-mode check.
                                grava_log("Erro ao adicionar datasource relatorio: ", ex.Message, "", 0);
                            }
                        }
                        else
                        {
                            // A placeholder source whose custom string is the connection name. It
                            // is kept as-is when `tipo`, trimmed and lowercased, matches no case
                            // below.
                            var ds = new SqlDataSource(new CustomStringConnectionParameters(pnome));

                            switch (Microsoft.VisualBasic.Strings.Trim(Microsoft.VisualBasic.Strings.LCase(ptipo)))
                            {
                                case "sqlite":
                                    // Resolve o caminho relativo à pasta de dados
                                    var safeFileName = Path.GetFullPath(Path.Combine(mpathr(), pservidor.TrimStart('.', '/', '\\')));
                                    ds = new SqlDataSource(new SQLiteConnectionParameters
                                    {
                                        FileName = safeFileName
                                    });
                                    
                                    // Named mode returns only the SQLite parameters, before a name
                                    // is assigned to the source.
                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return ds.ConnectionParameters;
                                    }

                                    ds.Name = pnome;
                                    break;
                                case "sql":
                                    try
                                    {
                                        // The XPO helper builds an MSSQL string from server,
                                        // login, password and database, and encryption options are
                                        // appended. If it throws, the error is logged and the
                                        // placeholder source from above is what gets registered.
                                        var connectionString = DevExpress.Xpo.DB
                                            .MSSqlConnectionProvider
                                            .GetConnectionString(pservidor, plogin, psenha, pdatasource);

                                        connectionString += ";Encrypt=True;TrustServerCertificate=True";

                                        ds.ConnectionParameters = new CustomStringConnectionParameters(connectionString);
                                        
                                        ds.Name = pnome;
                                        if (!string.IsNullOrEmpty(conection))
                                        {
                                            return ds.ConnectionParameters;
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        grava_log("Erro ao adicionar datasource relatorio: ", ex.Message, "", 0);
                                    }
                                    break;
                                case "mysql":
                                    string servidor1 = "";
                                    // `InStr` is 1-based and finds the first colon; for
                                    // `db.local:3307` it returns 9, so the port is `3307` and the
                                    // server is `db.local`. A non-numeric port makes `int.Parse`
                                    // throw, and the per-row catch logs it.
                                    int p1 = Microsoft.VisualBasic.Strings.InStr(pservidor, ":", Microsoft.VisualBasic.CompareMethod.Binary);
                                    if (p1 > 0)
                                    {
                                        servidor1 = Microsoft.VisualBasic.Strings.Mid(pservidor, p1 + 1);
                                        pservidor = Microsoft.VisualBasic.Strings.Mid(pservidor, 1, p1 - 1);
                                    }

                                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(servidor1)))
                                    {
                                        ds = new SqlDataSource(new MySqlConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            PortNumber = int.Parse(servidor1),
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha,
                                        });
                                        ds.Name = pnome;
                                    }
                                    else
                                    {
                                        ds = new SqlDataSource(new MySqlConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha,
                                        });
                                        ds.Name = pnome;
                                        grava_log("mysql", pnome, pservidor, 0);
                                    }

                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return ds.ConnectionParameters;
                                    }

                                    break;
                                case "firebird":
                                    string servidor5 = "";
                                    // Same split as MySQL: any text after the first colon is
                                    // parsed as the port, and a non-numeric value throws into the
                                    // per-row catch.
                                    int p2 = Microsoft.VisualBasic.Strings.InStr(pservidor, ":", Microsoft.VisualBasic.CompareMethod.Binary);
                                    if (p2 > 0)
                                    {
                                        servidor5 = Microsoft.VisualBasic.Strings.Mid(pservidor, p2 + 1);
                                        pservidor = Microsoft.VisualBasic.Strings.Mid(pservidor, 1, p2 - 1);
                                    }

                                    if (string.IsNullOrEmpty(servidor5))
                                    {
                                        ds = new SqlDataSource(new FireBirdConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha,
                                        });
                                        ds.Name = pnome;
                                    }
                                    else
                                    {
                                        ds = new SqlDataSource(new FireBirdConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha,
                                            PortNumber = int.Parse(servidor5)

                                        });
                                        ds.Name = pnome;

                                    }

                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return ds.ConnectionParameters;
                                    }
                                    break;
                                case "oracle":
                                    // No host and port split is done for Oracle; the whole
                                    // `servidor` value is the server name.
                                    ds = new SqlDataSource(new OracleConnectionParameters()
                                    {
                                        ProviderType = OracleProviderType.ODP,
                                        ServerName = pservidor,
                                        UserName = plogin,
                                        Password = psenha,
                                    });
                                    ds.Name = pnome;
                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return ds.ConnectionParameters;
                                    }
                                    break;
                                case "postgre":
                                    string servidor3 = "";
                                    // Unlike MySQL and Firebird, the port is used only when the
                                    // text after the colon is numeric; for example, `pg:abc`
                                    // connects to `pg` with the default port, and the `abc` part
                                    // is dropped.
                                    int p3 = Microsoft.VisualBasic.Strings.InStr(pservidor, ":", Microsoft.VisualBasic.CompareMethod.Binary);
                                    if (p3 > 0)
                                    {
                                        servidor3 = Microsoft.VisualBasic.Strings.Mid(pservidor, p3 + 1);
                                        pservidor = Microsoft.VisualBasic.Strings.Mid(pservidor, 1, p3 - 1);
                                    }

                                    if (Microsoft.VisualBasic.Information.IsNumeric(servidor3))
                                    {
                                        ds = new SqlDataSource(new PostgreSqlConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            PortNumber = int.Parse(servidor3),
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha,
                                        });
                                        ds.Name = pnome;
                                    }
                                    else
                                    {
                                        ds = new SqlDataSource(new PostgreSqlConnectionParameters()
                                        {
                                            ServerName = pservidor,
                                            DatabaseName = pdatasource,
                                            UserName = plogin,
                                            Password = psenha
                                        });
                                        ds.Name = pnome;
                                    }

                                    if (!string.IsNullOrEmpty(conection))
                                    {
                                        return ds.ConnectionParameters;
                                    }

                                    break;
                            }

                            // The first row with a given name wins; later duplicates do not
                            // overwrite it.
                            if (!model.DataSources.ContainsKey(pnome))
                            {
                                model.DataSources.Add(pnome, ds);
                            }
                            connectionParameters = ds.ConnectionParameters;
                        }

                        // This covers the paths that did not return earlier, such as the ODBC and
                        // custom-string branches and an unknown `tipo`, whose placeholder
                        // parameters are returned in named mode.
                        if (!string.IsNullOrEmpty(conection) && connectionParameters != null)
                        {
                            return connectionParameters;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        grava_log("erro report: ", ex.ToString(), "", 1);
                    }
                }

            }

            // In the all-rows mode this is also the result after every row has been registered.
            return null; // Retorna null quando conexão não é encontrada
        }


        // CORREÇÃO DE MYSQL -XPO
        private static string PrepararCustomStringMySqlParaXpo(string conexao, string tipoConexao)
        {
            // Non-MySQL strings are returned unchanged. The type is compared trimmed and
            // case-insensitively, and a null type counts as non-MySQL.
            if (!string.Equals(tipoConexao?.Trim(), "mysql", StringComparison.OrdinalIgnoreCase))
            {
                return conexao;
            }

            bool xpoJaPresente = conexao.Contains("XpoProvider", StringComparison.OrdinalIgnoreCase);
            // Matches the key with or without spaces between its words, case-insensitively, at the
            // start of the string or right after a semicolon.
            bool convertZeroDatetimePresente = System.Text.RegularExpressions.Regex.IsMatch(
                conexao,
                @"(?i)(^|;)\s*Convert\s*Zero\s*Datetime\s*=|(^|;)\s*ConvertZeroDateTime\s*="
            );

            // A string that already names an XPO provider is kept as written; only the zero-date
            // option is appended when it is absent. For example, `XpoProvider=MySql;Server=h;`
            // becomes `XpoProvider=MySql;Server=h;Convert Zero Datetime=True;`.
            if (xpoJaPresente)
            {
                if (!convertZeroDatetimePresente)
                {
                    return conexao.TrimEnd().TrimEnd(';') + ";Convert Zero Datetime=True;";
                }

                return conexao;
            }

            // Otherwise the string is parsed into key/value pairs so the `Provider` and `Direct`
            // keys can be dropped. The keys are copied to an array first because the collection is
            // modified while looping.
            var builder = new System.Data.Common.DbConnectionStringBuilder
            {
                ConnectionString = conexao
            };

            foreach (var chave in builder.Keys.Cast<string>().ToArray())
            {
                if (string.Equals(chave, "Provider", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(chave, "Direct", StringComparison.OrdinalIgnoreCase))
                {
                    builder.Remove(chave);
                }
            }

            if (!convertZeroDatetimePresente)
            {
                builder["Convert Zero Datetime"] = true;
            }
            
            // The XPO prefix is put first, followed by the rebuilt key/value string.
            return "XpoProvider=MySql;" + builder.ConnectionString;
        }

        private static bool CaminhoDentroDaPasta(string pasta, string arquivo)
        {
            // The folder gets exactly one trailing separator, so `/a/intranet` does not accept
            // `/a/intranetX/file`. The comparison ignores case.
            var pastaCompleta = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var arquivoCompleto = Path.GetFullPath(arquivo);
            return arquivoCompleto.StartsWith(pastaCompleta, StringComparison.OrdinalIgnoreCase);
        }

        private static object? ObterValorParametro(object? valor)
        {
            // Values that are not `JsonElement` pass through unchanged. Strings that parse as
            // ISO-style dates become `DateTime`, and other strings stay text. Integral numbers
            // become `long` and others `double`, so 12 gives 12L and 12.5 gives 12.5. Arrays are
            // converted element by element, and objects become their raw JSON text.
            if (valor is not JsonElement json) return valor;
            return json.ValueKind switch
            {
                JsonValueKind.String => json.TryGetDateTime(out var dt) ? dt : json.GetString(),
                JsonValueKind.Number => json.TryGetInt64(out var l) ? l : json.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Null => null,
                JsonValueKind.Array => json.EnumerateArray()
                    .Select(x => ObterValorParametro(x)).ToArray(),
                _ => json.ToString()
            };
        }


        /// <summary>
        /// Submete os parametros do relatorio, regravando os dados ODBC em arquivo XML.
        /// </summary>
        public IActionResult Submit([FromBody] SubmitRelatorioRequest request)
        {
            // Without the memo file, or when its SQL is empty, nothing is executed and `{
            // reportSaved = true }` is returned.
            try
            {
                var newsql = "";

                // The module and connection name come from `ContextManager`, set earlier by
                // `Report` and `carrega_models`. The memo path here is built from the context
                // module, while `carrega_models` builds it from the session module.
                var modulo = ContextManager.GetValue("modulo");
                var odbcSql = $@"{mpath("")}/TXTs/{modulo}/odbc.memo";
                var conexao_nome = ContextManager.GetValue("conexao_nome");

                grava_log("smemo1", odbcSql, "", 0);

                if (System.IO.File.Exists(odbcSql))
                {
                    System.IO.StreamReader file = new System.IO.StreamReader(odbcSql);
                    while (file.Peek() != -1)
                    {
                        newsql += " " + file.ReadLine() + " ";
                    }
                    file.Close();

                    newsql = newsql.Trim();

                    // Posted keys are the token names; for example, key `ano` with JSON value 7
                    // replaces `#ano#` with `7`, with single quotes doubled in text values.
                    foreach (var param in request.Parametros)
                    {
                        var paramToken = "#" + param.Key + "#";
                        var paramValue = (ObterValorParametro(param.Value)?.ToString() ?? "").Replace("'", "''");
                        if (newsql.Contains(paramToken))
                        {
                            newsql = newsql.Replace(paramToken, paramValue);
                        }
                    }
                    if (!string.IsNullOrEmpty(newsql))
                    {
                        var conexao = ContextManager.GetValue("conexao");
                        // The file name includes the posted `Ctx`, and the path must resolve under
                        // `temp`; a `Ctx` such as `../../x` leaves that folder and returns 400.
                        var outputFile = $"{mpathr()}/temp/{modulo}_{request.Ctx}.xml";
                        if (!CaminhoDentroDaPasta($"{mpathr()}/temp", outputFile))
                        {
                            return BadRequest(new { reportSaved = false });
                        }
                        // `conexao` is the connection string stored by `carrega_models` for the
                        // ODBC row.
                        var dt1 = ExecutaSQLDataTable(newsql, conexao, "odbc");


                        grava_log("dt", dt1 != null ? dt1.Rows.Count.ToString() : "null", "", 0);
                        // A result rewrites the XML file the report reads, under the stored
                        // connection name. A null result deletes the previous file so old rows are
                        // not shown, and delete errors are ignored.
                        if (dt1 != null)
                        {
                            dt1.TableName = conexao_nome;
                            dt1.WriteXml(outputFile);
                        }
                        //remove o arquivo anterior se dt1 null
                        else
                        {
                            try { if (System.IO.File.Exists(outputFile)) System.IO.File.Delete(outputFile); } catch { }
                        }

                        try
                        {
                            // The document storage service is resolved only if registered;
                            // clearing with a zero age drops the cached documents so the viewer
                            // regenerates from the new XML. A failure here is logged, and the
                            // response still reports success.
                            var docSvc = HttpContext.RequestServices?.GetService(typeof(DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services.IDocumentStorageAsync))
                                             as DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services.IDocumentStorageAsync;
                            docSvc?.ClearCache(TimeSpan.Zero);
                            grava_log("relat cache documento", "limpo apos submit", "", 0);
                        }
                        catch (Exception ex)
                        {
                            grava_log("Erro ao limpar cache documento", ex.Message, "", 0);
                        }
                        // retorno DX padrão
                        return Ok(new { draftSaved = true, reportSaved = true });
                    }
                }
                return Ok(new { reportSaved = true });
            }
            catch (System.Exception ex)
            {
                grava_log("Erro ao adicionar datasource relatorio: ", ex.Message, "", 0);
                // Unexpected errors return 500, with the exception message in the body.
                return StatusCode(500, new { reportSaved = false, error = ex.Message });
            }

        }

    }
}
