/*
 * Serves a GET endpoint that logs a user in from query-string credentials and returns one
 * dashboard, rendered as a PNG image and encoded in Base64 as plain text. Index first checks the
 * company and module names as folder names. It then tries a per-company external login query and,
 * if that fails, the local SQLite usuarios table, storing the resulting values through
 * ContextManager. Next it loads the dashboard XML chosen by the "aba" order and fills each
 * parameter from rotation data, placeholder tokens, date presets in paramConexao.ini and
 * whitelisted query values. It exports with a scoped DashboardConfigurator sized by
 * GetBase64ImageExportSettings; if PNG export throws, a PDF export is rasterised by
 * PdfToPng_Windows, and Custom_Export adjusts chart axes during export.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using RestSharp;
using System.IO;
using Hangfire;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.Drawing;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using SixLabors.ImageSharp.Processing;

namespace TelleNo.Architecture.Web.Controllers
{
    public class envioBase64 : BaseController
    {

        /// <summary>
        /// Returns the Base64 text only on the full success path. After a folder-name rejection, a
        /// failed login, an empty dashboard id or any exception caught at the end, it writes a
        /// message (or nothing, for an empty id) and returns null.
        /// </summary>
        public IActionResult Index()
        {
            string modulo = Request.Query["modulo"];
            string login = Request.Query["login"];
            string senha = Request.Query["senha"];
            string ex_lempresa = Request.Query["lempresa"];
            empresa = ex_lempresa;
            // The "N" format gives 32 hex digits with no hyphens, and nameof(ctx) is the literal
            // "ctx", so the new HttpContext carries that id under the key "ctx".
            var ctx = System.Guid.NewGuid().ToString("N");
            ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new Microsoft.AspNetCore.Http.DefaultHttpContext() { Items = { [nameof(ctx)] = ctx } };
            // The module is stored before validation because the per-parameter query against
            // aplicativos later reads it back from ContextManager, not from the local variable.
            ContextManager.SetValue("modulo", modulo);

            try
            {
                // NomePastaValido accepts null or empty, so a missing lempresa or modulo passes
                // this check; only names with path separators, invalid file-name characters, "."
                // or ".." are rejected here.
                if (!NomePastaValido(ex_lempresa) || !NomePastaValido(modulo))
                {
                    respwrite("<h2>Parâmetros inválidos.</h2>", false);
                    return null;
                }

                string ex_sql = obtem_externo("sql_externo", ex_lempresa);
                string ex_conexao = obtem_externo("conexao_externo", ex_lempresa);
                string ex_tipo = obtem_externo("tipo_externo", ex_lempresa);

                // InStr is 1-based and returns 0 when the text is absent, so "== 0" means the
                // connection string has no provider or Direct setting yet. For example, tipo
                // "oracleclient" gets ";Direct=True;provider=oracle" appended, because the
                // case-sensitive Replace drops "client".
                if ((Strings.InStr(Strings.LCase(ex_tipo), "postgre") > 0 || Strings.InStr(Strings.LCase(ex_tipo), "postgreclient") > 0) && Strings.InStr(Strings.LCase(ex_conexao), "provider=") == 0)
                { ex_conexao += ";provider=postgreSQL"; }
                else if (Strings.InStr(Strings.LCase(ex_tipo), "sqlite") > 0 && Strings.InStr(Strings.LCase(ex_conexao), "provider=") == 0)
                { ex_conexao += ";provider=SQLite"; }
                else if ((Strings.InStr(Strings.LCase(ex_tipo), "oracle") > 0 || Strings.InStr(Strings.LCase(ex_tipo), "oracleclient") > 0 || Strings.InStr(Strings.LCase(ex_tipo), "mysql") > 0 || Strings.InStr(Strings.LCase(ex_tipo), "mysqlclient") > 0) && Strings.InStr(Strings.LCase(ex_conexao), "direct") == 0)
                { ex_conexao = ex_conexao + ";Direct=True;provider=" + Strings.Replace(ex_tipo, "client", "", 1, -1, Microsoft.VisualBasic.CompareMethod.Binary); }

                ValidaDados(login, 0);
                ValidaDados(senha, 0);
                ValidaDados(ex_sql, 0);

                // acha_tipoc runs only after the provider suffix has been built from the raw type
                // text, so the suffix reflects the configured name rather than the converted one.
                ex_tipo = acha_tipoc(ex_tipo);
                bool verificou = false;
                // The non-short-circuit & evaluates all three trims. The external login is
                // attempted only when the SQL, connection and type are all non-blank; otherwise
                // control goes straight to the local fallback below.
                if (!string.IsNullOrEmpty(Strings.Trim(ex_sql)) & !string.IsNullOrEmpty(Strings.Trim(ex_conexao)) & !string.IsNullOrEmpty(Strings.Trim(ex_tipo)))
                {
                    // Strings.Replace starting at 1 replaces every "#login#" occurrence, and
                    // doubling single quotes keeps a login such as O'Neil inside a SQL string
                    // literal.
                    ex_sql = Strings.Replace(ex_sql, "#login#", Strings.Replace(login, "'", "''"), 1);
                    // Only the exact value "true" switches the password placeholder to the
                    // passwordEncryptSHA result; any other value inserts the quote-doubled plain
                    // password.
                    string chave = obtem_externo("chavecripto", "nao");
                    if (chave != "true")
                    { ex_sql = Strings.Replace(ex_sql, "#senha#", Strings.Replace(senha, "'", "''"), 1); }
                    else
                    { ex_sql = Strings.Replace(ex_sql, "#senha#", passwordEncryptSHA(senha), 1); };
                    // Every case-sensitive "path" in the connection string is replaced with the
                    // mpath("") result before the query runs.
                    var tab_auth = ExecutaSQLDataTable(ex_sql, Strings.Replace(ex_conexao, "path", mpath(""), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary), ex_tipo);
                    if (tab_auth != null && tab_auth.Rows.Count > 0)
                    {
                        verificou = true;
                        ContextManager.SetValue("login", login);
                        ContextManager.SetValue("amodulo", null);
                        // The first returned row must have "empresa" and "adm" columns; if either
                        // is missing, the indexer throws and the outer catch reports the error
                        // instead of logging in.
                        ContextManager.SetValue("lempresa", Strings.Trim(tab_auth.Rows[0]["empresa"].ToString()));
                        ContextManager.SetValue("adm", Strings.Trim(tab_auth.Rows[0]["adm"].ToString()));
                        ContextManager.SetValue("perfil", tab_auth.Columns.Contains("perfil") ? Strings.Trim(snull(tab_auth.Rows[0]["perfil"], "")) : "");
                        // Missing optional columns are swallowed. If "conexaodashweb" is absent
                        // neither value is stored, while if only "tipobanco" is absent, uustring
                        // is stored and ttustring is not.
                        try
                        {
                            ContextManager.SetValue("uustring", Strings.Trim(tab_auth.Rows[0]["conexaodashweb"].ToString()));
                            ContextManager.SetValue("ttustring", Strings.Trim(tab_auth.Rows[0]["tipobanco"].ToString()));
                        }
                        catch { }
                        verificou = true;
                    }
                    else
                    {
                        // A message is written, but verificou stays false, so the local usuarios
                        // check below still runs for the same credentials.
                        Response_Write("Usuário não autorizado! (h)");
                    }
                }
                // Fallback login against the local SQLite usuarios table, used whenever the
                // external query was skipped or returned no rows.
                if (!verificou)
                {
                    DataTable tab_auth;
                    tab_auth = ExecutaSQLDataTable("Select * from usuarios where usuario='" + Strings.Replace(login, "'", "''") + "'", fconexaou(), "sqlite");
                    if (tab_auth != null && tab_auth.Rows.Count > 0)
                    {
                        // When Session("multi") is "true" the password is never compared, so
                        // verificou stays false and the login is rejected even if the user row
                        // exists.
                        if (Session("multi") != "true")
                        {
                            // The stored "pass" value is passed through decifrar and compared with
                            // the submitted password by exact, case-sensitive string equality.
                            if (senha != decifrar(snull(tab_auth.Rows[0]["pass"], ""), false, false, ""))
                            { verificou = false; }
                            else
                            { verificou = true; };
                        }
                    }
                    else
                    { verificou = false; }
                }
                // After this message the method skips the export block and ends at the final
                // return null.
                if (!verificou)
                {
                    respwrite("<h2>Login inválido.</h2>", false);
                }

                if (verificou)
                {
                    string aba = Request.Query["aba"];
                    if (string.IsNullOrEmpty(aba))
                    {
                        aba = "1";
                    }

                    // A missing "aba" means order 1. A non-numeric value makes int.Parse throw,
                    // which lands in the outer catch as "Erro ao processar".
                    var dashIdTarget = ObtenhaDashboardIdPelaOrdem(mpathr() + "/" + ex_lempresa, int.Parse(aba.Trim()));
                    // The id returned for the chosen order names the XML file under
                    // intranet/<modulo>/DashboardWeb and is also the id passed to the exporter and
                    // the ini section name.
                    var dashJsonFile = mpathr() + "/" + ex_lempresa + "/intranet/" + modulo + "/DashboardWeb/" + dashIdTarget + ".xml";
                    var dashPath = mpathr() + "/" + empresa + "/intranet/" + modulo;
                    var dashboard = new Dashboard();
                    dashboard.LoadFromXml(dashJsonFile);
                    var paramState = new DashboardState();
                    // The ini path is built with mpath, while the dashboard files use mpathr.
                    var pathConexao = mpath(ex_lempresa) + "/intranet/" + modulo + "/paramConexao.ini";
                    int et = 0;
                    // Each parameter passes through ordered stages (rotation, placeholder tokens,
                    // ini date presets, query overrides, then adding to the state), so a later
                    // stage overwrites an earlier one. The et counter records the stage reached
                    // for the error logs, and each stage has its own try, so one failure does not
                    // stop the rest.
                    for (var i = 0; i <= dashboard.Parameters.Count - 1; i++)
                    {
                        try
                        {
                            var p = dashboard.Parameters[i];
                            try
                            {
                                et = 2;
                                // Rotation: "rodiziodados" is a comma list and "rr" holds the next
                                // index. With "A,B,C" and rr "2", this parameter gets C and rr
                                // wraps to "0". Because this runs once per parameter, two
                                // parameters with rr "0" get A and B and leave rr at "2".
                                if (ContextManager.GetValue("rodiziodados") != null & ContextManager.GetValue("rodiziodados") != "")
                                {
                                    var valores = Strings.Split(ContextManager.GetValue("rodiziodados").ToString(),",");
                                    var r = ContextManager.GetValue("rr");
                                    var con = 0;
                                    if (Information.IsNumeric(r))
                                    { con = int.Parse(r); }
                                    // An rr value at or beyond the list length, or a negative one,
                                    // makes this index throw; the catch logs stage 2 and the
                                    // parameter keeps its previous value.
                                    p.Value = valores[con];
                                    con = con + 1;
                                    if (con >= valores.Length)
                                    {
                                        con = 0;
                                    }
                                    ContextManager.SetValue("rr", con.ToString());
                                }
                                et = 3;
                                // Tokens are matched only when the whole value equals them, so
                                // each replacement effectively sets the value outright; a value
                                // such as "x#login#" is left unchanged.
                                if (p.Value != null && p.Value.ToString() == "#login#") { p.Value = Strings.Replace(p.Value.ToString(), "#login#", login, 1); };
                                if (p.Value != null && p.Value.ToString() == "#login_amigavel#")
                                {
                                    string amigavel = ContextManager.GetValue("amigavel");
                                    // A blank friendly name falls back to the login itself.
                                    if (string.IsNullOrEmpty(Strings.Trim(amigavel))) { amigavel = login; }
                                    p.Value = Strings.Replace(p.Value.ToString(), "#login_amigavel#", amigavel, 1);
                                }
                                if (p.Value != null && p.Value.ToString() == "#grupousuario#")
                                {
                                    string gr = snull(ContextManager.GetValue("grupousuario"), "");
                                    p.Value = Strings.Replace(p.Value.ToString(), "#grupousuario#", gr, 1);
                                }
                                if (p.Value != null && p.Value.ToString() == "#perfil#")
                                {
                                    p.Value = ContextManager.GetValue("perfil") ?? "";
                                }
                            }
                            catch (Exception ex)
                            {
                                grava_log("Erro parametros especiais..: " + et.ToString(), ex.Message);
                            }

                            et = 5;
                            // The ini entry param_<name> in the dashboard's section has the form
                            // "code|offset", such as "4|7" for today minus 7 days. An empty entry,
                            // a non-numeric code or a code outside 1–15 leaves the value
                            // untouched.
                            var valorp = rread1(pathConexao, dashIdTarget, $"param_{p.Name}");
                            if (valorp != "")
                            {
                                var vsc = valorp.Split("|");
                                if (int.TryParse(vsc[0], out int n))
                                {
                                    var p3 = int.Parse(vsc[0]);
                                    var p4 = 0;
                                    if (vsc.Length > 1)
                                    {
                                        // The offset defaults to 0 when the second part is missing
                                        // or not an integer, so "5" alone means the first day of
                                        // the current month.
                                        if (int.TryParse(vsc[1], out int n1))
                                        { p4 = int.Parse(vsc[1]); }
                                    }
                                    bool setadt = false;
                                    DateOnly dateonly = DateOnly.MinValue;
                                    switch (p3)
                                    {
                                        case 1:
                                            // Code 1 is the first day of the current month.
                                            dateonly = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
                                            setadt = true;
                                            break;
                                        case 2:
                                            // Weekday with FirstDayOfWeek.System returns 1 for the
                                            // system's first day of the week, so subtracting
                                            // (Weekday − 1) days gives the week's start. For
                                            // example, with a Sunday start and a Wednesday today,
                                            // Weekday is 4 and the date moves back 3 days.
                                            dateonly = DateOnly.FromDateTime(DateTime.Today).AddDays(-DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System) + 1);
                                            setadt = true;
                                            break;
                                        case 3:
                                            // Code 3 is January 1 of the current year.
                                            dateonly = new DateOnly(DateTime.Today.Year, 1, 1);
                                            setadt = true;
                                            break;
                                        case 4:
                                            // Code 4 goes back offset days from today; a negative
                                            // offset moves forward instead.
                                            dateonly = DateOnly.FromDateTime(DateTime.Today).AddDays(-p4);
                                            setadt = true;
                                            break;
                                        case 5:
                                            // Code 5 is the first day of the month offset months
                                            // ago; "5|2" on a day in May gives March 1.
                                            var d = DateTime.Today.AddMonths(-p4);
                                            dateonly = new DateOnly(d.Year, d.Month, 1);
                                            setadt = true;
                                            break;
                                        case 6:
                                            // Code 6 is the last day of the current month, using
                                            // DaysInMonth so February resolves to 28 or 29.
                                            dateonly = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
                                            setadt = true;
                                            break;
                                        case 7:
                                            // Code 7 is December 31 of the current year.
                                            dateonly = new DateOnly(DateTime.Today.Year, 12, 31);
                                            setadt = true;
                                            break;
                                        case 8:
                                            // Codes 8 and 9 are January 1 and December 31 of the
                                            // previous year.
                                            var dy = DateTime.Today.AddYears(-1).Year;
                                            dateonly = new DateOnly(dy, 1, 1);
                                            setadt = true;
                                            break;
                                        case 9:
                                            var dy1 = DateTime.Today.AddYears(-1).Year;
                                            dateonly = new DateOnly(dy1, 12, 31);
                                            setadt = true;
                                            break;
                                        case 10:
                                            // Code 10 is the last day of the previous month,
                                            // computed after stepping back one month so January
                                            // yields December 31 of the prior year.
                                            var dd = DateTime.Today.AddMonths(-1);
                                            dateonly = new DateOnly(dd.Year, dd.Month, DateTime.DaysInMonth(dd.Year, dd.Month)); ;
                                            setadt = true;
                                            break;
                                        case 11:
                                            // Code 11 is the week start from code 2 plus 6 days,
                                            // the last day of the same week.
                                            dateonly = DateOnly.FromDateTime(DateTime.Today).AddDays(-DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System) + 1).AddDays(6);
                                            setadt = true;
                                            break;
                                        case 12:
                                            // Code 12 is today. Codes 13, 14 and 15 add offset
                                            // days, months or years to today.
                                            dateonly = DateOnly.FromDateTime(DateTime.Today);
                                            setadt = true;
                                            break;
                                        case 13:
                                            dateonly = DateOnly.FromDateTime(DateTime.Today).AddDays(p4);
                                            setadt = true;
                                            break;
                                        case 14:
                                            // AddMonths clamps to the end of the target month, so
                                            // March 31 with offset −1 becomes the last day of
                                            // February.
                                            dateonly = DateOnly.FromDateTime(DateTime.Today.AddMonths(p4));
                                            setadt = true;
                                            break;
                                        case 15:
                                            dateonly = DateOnly.FromDateTime(DateTime.Today.AddYears(p4));
                                            setadt = true;
                                            break;
                                    }

                                    if (setadt)
                                    {
                                        // The preset is assigned as a DateTime at midnight, not as
                                        // a DateOnly.
                                        p.Value = dateonly.ToDateTime(TimeOnly.MinValue);
                                    }
                                }
                            }
                            et = 6;
                            try
                            {
                                string pl = "";
                                // The aplicativos lookup runs once for every parameter. Its
                                // "parametrosdireto" column lists, by comma, the parameter names
                                // that may be overridden from the request query string.
                                DataTable tabapp = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + Strings.Replace(ContextManager.GetValue("modulo"), "'", "''") + "'", fconexaoap().ToString(), "sqlite");
                                if (tabapp != null && tabapp.Rows.Count > 0) { pl = snull(tabapp.Rows[0]["parametrosdireto"], ""); }
                                if (!string.IsNullOrEmpty(Strings.Trim(pl)))
                                {
                                    string[] v = Strings.Split(pl, ",");
                                    for (int vn = 0; vn <= v.Length - 1; vn++)
                                    {
                                        et = 66;
                                        if (p.Name == Strings.Trim(v[vn]))
                                        {
                                            // The query key is the list entry as written, while
                                            // the name comparison above uses the trimmed entry.
                                            string wv = Request.Query[v[vn]];
                                            if (!string.IsNullOrEmpty(Strings.Trim(wv)))
                                            {
                                                et = 67;
                                                // Information.IsDate decides by whether the text
                                                // parses as a date, so a value such as "2024-01-31"
                                                // becomes a DateTime and anything else stays a
                                                // string. A blank query value leaves the parameter
                                                // unchanged.
                                                if (Information.IsDate(wv))
                                                {
                                                    DateTime dte = DateTime.Parse(wv);
                                                    p.Value = dte;
                                                }
                                                else
                                                {
                                                    p.Value = wv;
                                                }

                                            }
                                            // Logged whenever the name matches, including when the
                                            // query value was blank and nothing was assigned.
                                            grava_log("custom param direto", p.Name.ToString(), wv, 1);
                                        }
                                    }
                                }
                                et = 68;
                            }
                            catch (Exception ex)
                            {
                                grava_log("Erro em parametros direto..: " + et.ToString(), ex.Message);
                            }
                            try
                            {
                                // The state captures each parameter's name, final value and
                                // declared type; this collection is what the exporter applies
                                // instead of the XML defaults.
                                paramState.Parameters.Add(new DashboardParameterState(p.Name, p.Value, p.Type));
                                grava_log("Parametro dashboard final",p.Name.ToString(),snull(p.Value,""),1);
                            }
                            catch (Exception ex)
                            {
                                grava_log("Erro ao adicionar/logar parametro..: " + et.ToString(), ex.Message);
                            }
                            et = 71;
                        }
                        catch (Exception e1)
                        {
                            grava_log("Erro em parametros..: " + et.ToString(), e1.Message);
                        }
                    }
                    // Only the emptiness of the dashboard id is checked here; an empty id skips
                    // the export, and the method returns null with no message.
                    string itemName = dashIdTarget;
                    if (!string.IsNullOrEmpty(itemName))
                    {
                        var stream = new MemoryStream();
                        // A "temp" folder under the process working directory is created if
                        // missing; CreateDirectory does nothing when it already exists.
                        string caminho = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "temp"));
                        Directory.CreateDirectory(caminho);
                        var pathgeral = Path.Combine(caminho, dashIdTarget + ".png");
                        // The configurator is resolved in a new DI scope and configured here
                        // (connection provider, storage, custom SQL, export handler) before the
                        // exporter is built from it.
                        using (var scope = ProgramGlobal.ServiceProvider.CreateScope())
                        {
                            var configurator = scope.ServiceProvider.GetRequiredService<DashboardConfigurator>();
                            var customprovider = new CustomProvider();
                            // CarregaConexoes_whats fills customprovider before it is registered
                            // as the connection-strings provider on the next line.
                            CarregaConexoes_whats(configurator, empresa, modulo, customprovider, login);
                            configurator.SetConnectionStringsProvider(customprovider);
                            configurator.SetDashboardStorage(new UserSpecificDataSourceStorageExported(dashPath + "/DashboardWeb", empresa, modulo));
                            configurator.AllowExecutingCustomSql = true;
                            configurator.CustomExport += new CustomExportWebEventHandler(Custom_Export);
                            WebDashboardExporter exporter = new WebDashboardExporter(configurator);
                            var exportOptions = new DashboardImageExportOptions();
                            exportOptions.Format = DashboardExportImageFormat.Png;
                            // Width and height are in pixels and dpi comes from the config table;
                            // the same values feed both the PNG path and the PDF fallback.
                            var imageSettings = GetBase64ImageExportSettings();
                            exportOptions.Resolution = imageSettings.dpi;
                            var exportSize = new Size(imageSettings.width, imageSettings.height);

                            // Logs the name of each data source as it loads during export.
                            configurator.DataLoading += (s, e) => { grava_log("DataLoading", "DataSource: " + e.DataSourceName, "", 1); };
                            try
                            {
                                // The export writes into the MemoryStream, and Position is rewound
                                // so the stream is read from its start afterwards.
                                exporter.ExportToImage(dashIdTarget, stream, exportSize, paramState, exportOptions);
                                stream.Position = 0;
                            }
                            catch
                            {
                                // Any exception from the PNG export triggers a PDF export of the
                                // same dashboard, size and parameter state. Its first page is
                                // rasterised, and the resulting stream replaces the original one.
                                using (var stream2 = new MemoryStream())
                                {
                                    exporter.ExportToPdf(dashIdTarget, stream2, exportSize, paramState);
                                    stream2.Position = 0;
                                    stream = PdfToPng_Windows(stream2, exportSize, imageSettings.dpi);
                                    stream.Position = 0;
                                }
                            }
                            stream.Position = 0;
                            var myarray = stream.ToArray();
                            // The whole PNG byte array is returned as a single Base64 string with
                            // content type text/plain.
                            var convert = Convert.ToBase64String(myarray);
                            return this.Content(convert, "text/plain");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception message is both logged and written to the response before the
                // method falls through to return null.
                grava_log("Erro ao processar: " + e.Message, "");
                respwrite("Erro ao processar: " + e.Message, false);
            }

            return null;
        }

        /// <summary>
        /// Reads width, height and dpi from the local config table as key/value rows. No rows or
        /// any exception gives the defaults 480×270 at 96 dpi. Each value is parsed and clamped:
        /// width and height to 100–4096, dpi to 72–600, so a width of "5000" becomes 4096 and "abc"
        /// becomes 480.
        /// </summary>
        private (int width, int height, int dpi) GetBase64ImageExportSettings()
        {
            try
            {
                var tabconfig = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite", "", "", 0, null, "", false);
                if (tabconfig == null || tabconfig.Rows.Count == 0)
                {
                    return (480, 270, 96);
                }

                var width = ParseClamped(le_config("base64ImageWidth", tabconfig, "key", "value", ""), 480, 100, 4096);
                var height = ParseClamped(le_config("base64ImageHeight", tabconfig, "key", "value", ""), 270, 100, 4096);
                var dpi = ParseClamped(le_config("base64ImageDpi", tabconfig, "key", "value", ""), 96, 72, 600);
                return (width, height, dpi);
            }
            catch (Exception ex)
            {
                grava_log("Erro ao ler configuração do envioBase64: " + ex.Message, "");
                return (480, 270, 96);
            }
        }

        /// <summary>
        /// Returns true for null or empty names. Otherwise it rejects "." and "..", any forward or
        /// back slash and any character in Path.GetInvalidFileNameChars, so "empresa1" passes and
        /// "../x" fails.
        /// </summary>
        private static bool NomePastaValido(string nome)
        {
            return string.IsNullOrEmpty(nome)
                || (nome != "." && nome != ".."
                    && nome.IndexOfAny(new[] { '/', '\\' }) < 0
                    && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
        }

        /// <summary>
        /// Non-integer text yields the default, and integers are clamped, so ("50", 96, 72, 600)
        /// gives 72.
        /// </summary>
        private static int ParseClamped(string value, int defaultValue, int minimum, int maximum)
        {
            if (!int.TryParse(value, out var parsedValue))
            {
                return defaultValue;
            }

            return Math.Clamp(parsedValue, minimum, maximum);
        }


        /// <summary>
        /// Rasterises only the first PDF page into a PNG stream positioned at 0, which the caller
        /// owns. The dpi default of 300 applies only when no dpi argument is given; Index always
        /// passes one.
        /// </summary>
        public static MemoryStream PdfToPng_Windows(MemoryStream pdfStream, System.Drawing.Size exportSize, int dpi = 300)
        {
            pdfStream.Position = 0;

            // Dimensão efetiva: tamanho do app (1/96 da página em pt → pixels em `dpi`).
            int pixelWidth  = (int)(exportSize.Width  * dpi / 96f);
            // For 480×270 at 192 dpi this gives 960×540 pixels, and at 96 dpi it stays 480×270.
            int pixelHeight = (int)(exportSize.Height * dpi / 96f);

            // Render portrait and rotate to landscape after Docnet.
            bool rotateForPortraitDisplay = pixelWidth > pixelHeight;
            // For a wider-than-tall target the requested dimensions are swapped, so 960×540 is
            // rendered as 540×960 and then rotated.
            int renderWidth = rotateForPortraitDisplay ? pixelHeight : pixelWidth;
            int renderHeight = rotateForPortraitDisplay ? pixelWidth : pixelHeight;

            using (var docReader = Docnet.Core.DocLib.Instance.GetDocReader(pdfStream.ToArray(), new Docnet.Core.Models.PageDimensions(renderWidth, renderHeight)))
            using (var pageReader = docReader.GetPageReader(0))
            {
                // The image is built from the page size the reader reports, not from the requested
                // render size.
                int width = pageReader.GetPageWidth();
                int height = pageReader.GetPageHeight();
                byte[] rawBytes = pageReader.GetImage();
                // The raw bytes are reinterpreted as 4-byte Bgra32 pixels without copying, so
                // their length must equal width × height × 4 for LoadPixelData to succeed.
                var bgra = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, SixLabors.ImageSharp.PixelFormats.Bgra32>(rawBytes);

                using (var image = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Bgra32>(bgra, width, height))
                {
                    if (rotateForPortraitDisplay)
                    {
                        // Rotate90 turns the portrait render a quarter turn, so its width and
                        // height swap back to the landscape target.
                        image.Mutate(img => img.Rotate(SixLabors.ImageSharp.Processing.RotateMode.Rotate90));
                    }
                    // The output stream is not disposed here because it is returned to the caller.
                    var outStream = new MemoryStream();
                    image.Save(outStream, new SixLabors.ImageSharp.Formats.Png.PngEncoder { CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.Level3 });
                    outStream.Position = 0;
                    return outStream;
                }
            }
        }
        /// <summary>
        /// Wired to CustomExport in Index, so it runs during both the PNG export and the PDF
        /// fallback, and it only changes XRChart items whose diagram is an XYDiagram.
        /// </summary>
        public void Custom_Export(object sender, CustomExportWebEventArgs e)
        {
            foreach (var item in e.GetPrintableControls())
            {
                string name = item.Key;                // Item name in dashboard.
                // Check whether the printable control is XRChart.
                if (item.Value is DevExpress.XtraReports.UI.XRChart)
                {
                    DevExpress.XtraReports.UI.XRChart chart = (DevExpress.XtraReports.UI.XRChart)item.Value as DevExpress.XtraReports.UI.XRChart;

                    if (chart != null && chart.Diagram is DevExpress.XtraCharts.XYDiagram)
                    {
                        DevExpress.XtraCharts.XYDiagram diagram = (DevExpress.XtraCharts.XYDiagram)chart.Diagram;

                        // Disable the automatic range of the primary axis and the zero level of the secondary axis.
                        diagram.AxisY.WholeRange.Auto = false;
                        // Check if secondary axis exists.
                        if (diagram.SecondaryAxesY.Count > 0)
                        {
                            // Only the first secondary Y axis is changed; any further secondary
                            // axes keep their settings.
                            var secondaryAxisY = diagram.SecondaryAxesY[0];
                            secondaryAxisY.WholeRange.AlwaysShowZeroLevel = false;
                        }
                    }
                }
            }


        }

        /// <summary>
        /// Returns the number of days in the month of the given date, such as 29 for any date in
        /// February 2024.
        /// </summary>
        public int ultimo_dia(DateTime data)
        {
            return DateTime.DaysInMonth(data.Year, data.Month);
        }

        /// <summary>
        /// CopyTo starts at the stream's current position, so a caller must rewind to 0 first to
        /// save the whole content. Any error while creating or writing the file is swallowed
        /// without logging.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            try
            {
                using (var fs = System.IO.File.Create(path))
                {
                    stream.CopyTo(fs);
                }
            }
            catch { }
        }
    }
}
