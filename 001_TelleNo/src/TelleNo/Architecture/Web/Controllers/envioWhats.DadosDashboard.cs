/*
 * Builds a JSON snapshot of a dashboard's data: geradados loads the dashboard XML, fills its
 * parameters and exports the dashboard to Excel through the DevExpress exporter. The parameters
 * come from the user's record, from date rules in paramConexao.ini and from allowed query-string
 * keys. The workbook bytes are read back with ExcelDataReader to decide whether anything besides
 * blanks and zeros is present, and the sheets are then serialized as JSON rows. geradados assigns
 * the shared instance field empresa first, because the later paths and the connection loading read
 * it. Path containment checks, an OpenXml-based data check and small string helpers support that
 * flow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DevExpress.DashboardWeb;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class envioWhats : BaseController
    {
        private string vbline = System.Environment.NewLine;

        /// <summary>
        /// Static, so one dictionary of string keys to timestamps is shared by every controller
        /// instance and request thread; the concurrent type keeps parallel adds and lookups
        /// consistent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _mensagensWebhookProcessadas
            = new();

        /// <summary>
        /// A JSON string gives its trimmed text. An object gives the trimmed value of the first
        /// non-blank string property, checked in the listed order. Any other kind, or an object
        /// without such a property, gives "". For example, {"text":" hi ","caption":"x"} yields
        /// "hi", because text is checked before caption.
        /// </summary>
        internal static string TextoDaMensagem(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString()?.Trim() ?? "";
            }

            if (value.ValueKind != JsonValueKind.Object)
            {
                return "";
            }

            foreach (string nome in new[] { "message", "body", "text", "caption", "description", "title", "fileName" })
            {
                if (value.TryGetProperty(nome, out JsonElement item)
                    && item.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    return item.GetString()!.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Pairs a reply text with an optional list of choices; Opcoes stays null when no choices
        /// are given.
        /// </summary>
        private sealed record ResultadoCentralContabilWhats(
            string Mensagem,
            List<string>? Opcoes = null);

        /// <summary>
        /// Holds the company, module, document id and login for one link, plus its expiry, which is
        /// kept in UTC.
        /// </summary>
        private sealed class LinkApresentacaoCentralContabilWhats
        {
            public string Empresa { get; set; } = "";
            public string Modulo { get; set; } = "";
            public string DocId { get; set; } = "";
            public string Login { get; set; } = "";
            public DateTime ExpiraEmUtc { get; set; }
        }

        private sealed partial record ChamadoInternoWhatsResultado(
            bool Handled,
            string Reply,
            bool OperatorAuthorized = false);

        /// <summary>
        /// Returns a JSON string in every case. On success it is the sheet rows from
        /// MontarJsonParaIA; it is status SEM_DADOS when no cell holds a non-zero number or text,
        /// and status ERRO on a rejected path, an empty id or any exception. The amigavel and
        /// grupousuario arguments are replaced by the user's stored values when a user row is
        /// found.
        /// </summary>
        private string geradados(string lempresa, string login, string modulo, string amigavel, string grupousuario, string dashboardCurrentId)
        {
            try // PARA CAPTURAR O ERRO GLOBAL
            {
                grava_log_whats("geradados", dashboardCurrentId, "", "", "");

                // Must run before webAppPath is built and before CarregaConexoes_whats, because
                // both read the field rather than the argument.
                empresa = lempresa;

                // Only a bar after the first character splits the id, so "Vendas|abc" becomes
                // "abc", while "|abc" is kept unchanged.
                if (dashboardCurrentId.IndexOf("|") > 0)
                {
                    dashboardCurrentId = dashboardCurrentId.Split("|")[1].Trim();
                }

                string xmlPath = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/DashboardWeb/" + $"{dashboardCurrentId}.xml";
                string webAppPath = mpathr() + "/" + empresa + "/intranet/" + modulo;
                string path_param = mpath(lempresa) + "/intranet/" + modulo + "/paramConexao.ini";

                string pastaDashboards = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/DashboardWeb";
                // Normalizes each path and requires that it stays under its expected folder. An id
                // such as "../x" resolves the XML outside DashboardWeb and makes the method return
                // ERRO before anything is read or written.
                if (!CaminhoDentroDe(mpathr(), pastaDashboards)
                    || !CaminhoDentroDe(pastaDashboards, xmlPath)
                    || !CaminhoDentroDe(mpathr() + "/temp", mpathr() + "/temp/" + dashboardCurrentId + ".xlsx")
                    || !CaminhoDentroDe(mpath(lempresa), path_param))
                {
                    grava_log_whats("geradados caminho invalido", dashboardCurrentId, modulo, lempresa, "");
                    return "{\"status\":\"ERRO\",\"mensagem\":\"Falha ao obter dados!\"}";
                }

                DevExpress.DashboardCommon.Dashboard dashboard = new DevExpress.DashboardCommon.Dashboard();
                // A missing or malformed file throws here, and the outer catch turns that into the
                // ERRO response.
                dashboard.LoadFromXml(xmlPath);

                // Progress marker that is written into the error logs, so a logged failure shows
                // which step of the parameter handling it reached.
                int icount = 0;

                DevExpress.DashboardCommon.DashboardState state = new DevExpress.DashboardCommon.DashboardState();
                string stateJson = "";

                string web = webAppPath + "/intranet/" + Session("modulo");
                web = web.Replace("/", "/");

                // Carregar o estado do dashboard do JSON
                string slembrarFiltro = "";
                string susarAutoSalvar = "";
                string parametrosdireto = "";

                // Quotes are doubled by SqlTexto before being spliced into the query. Only the
                // first matching row is read, and all three settings stay "" when no row exists.
                System.Data.DataTable dt = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + SqlTexto(modulo) + "' and empresa='" + SqlTexto(lempresa) + "'", fconexaoap() + "", "sqlite", "", "", 0, null, "", false);

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        parametrosdireto = snull(dt.Rows[0]["parametrosdireto"], "");
                        slembrarFiltro = snull(dt.Rows[0]["lSalvarFiltroMestreEstacao"], "");
                        susarAutoSalvar = snull(dt.Rows[0]["lusarAutoSalvarCompartilharEstadoDashFiltro"], "");
                    }
                }
                // Carrega o estado do Dashboard se o usuario desejar
                if (slembrarFiltro == "true")
                {
                    // When the setting is exactly "true", the saved state is looked up per login
                    // and dashboard; otherwise one state per dashboard is shared by all users.
                    stateJson = Strings.Trim(rread(web + "/stateDashboard.ini", "stateDashboard_" + Session("login") + "_" + dashboardCurrentId, ""));
                }
                else
                {
                    stateJson = Strings.Trim(rread(web + "/stateDashboard.ini", "stateDashboard_" + dashboardCurrentId, ""));
                }

                // Carrega o estado salvo no JSON
                if (!string.IsNullOrEmpty(stateJson))
                {
                    // The stored value is URL-encoded, so it is decoded before DevExpress parses
                    // it as dashboard state JSON.
                    DevExpress.DashboardAspNetCore.DashboardStateExtensions.LoadFromJson(state, System.Web.HttpUtility.UrlDecode(stateJson));
                }

                string SqlWhats = "Select * from usuarios where usuario='" + SqlTexto(login) + "' and empresa='" + SqlTexto(lempresa) + "'";

                // Only the first row is used; with no row, the caller's amigavel and grupousuario
                // values stay in effect.
                System.Data.DataTable dd = ExecutaSQLDataTable(SqlWhats, fconexaou(), "sqlite", "", "", 0, null, "", false);

                grava_log_whats("sqlu", SqlWhats, "", "", "");

                if (dd != null)
                {
                    if (dd.Rows.Count > 0)
                    {
                        string multi = snull(dd.Rows[0]["multi"], "");
                        amigavel = snull(dd.Rows[0]["amigavel"], "");
                        grupousuario = snull(dd.Rows[0]["grupousuario"], "");
                    }
                }

                // Each parameter has its own try block, so a failure on one parameter is logged
                // with its icount and the loop continues with the next one.
                for (int i = 0; i <= dashboard.Parameters.Count - 1; i++)
                {
                    try // PARA CAPTURAR O ERRO
                    {
                        DevExpress.DashboardCommon.DashboardParameter p = dashboard.Parameters[i];

                        try // PARA CAPTURAR O ERRO
                        {
                            icount = 2;

                            // Only a value that equals the whole placeholder is replaced; text
                            // that merely contains it is left alone.
                            if (p.Value.ToString() == "#login#")
                            {
                                p.Value = Replace(p.Value.ToString(), "#login#", login);
                                grava_log("login", p.Value.ToString(), "", 0);
                            }

                            grava_log_whats("login_amigavel", amigavel, "", "", "");

                            if (p.Value.ToString() == "#login_amigavel#")
                            {
                                string amigavel1 = amigavel;
                                // A blank friendly name falls back to the login, so the parameter
                                // never ends up empty for this placeholder.
                                if (string.IsNullOrEmpty(Strings.Trim(amigavel1)))
                                {
                                    amigavel1 = login;
                                }
                                p.Value = Replace(p.Value.ToString(), "#login_amigavel#", amigavel1);

                            }
                            if (p.Value.ToString() == "#grupousuario#")
                            {
                                string grupousuario1 = grupousuario;
                                p.Value = Replace(p.Value.ToString(), "#grupousuario#", grupousuario1);
                            }
                        }
                        catch (Exception exx)
                        {

                        }

                        icount = 51;

                        try
                        {
                            string param_valor = rread1(path_param, dashboardCurrentId, string.Format("param_{0}", p.Name), "");
                            grava_log_whats("param valor", param_valor, p.Name, "", "");

                            if (param_valor != "")
                            {
                                var parts = param_valor.ToString().Split("|");
                                bool bok = false;

                                // A non-numeric code leaves the parameter unchanged. A value with
                                // no bar throws on parts[1], and the silent catch below also
                                // leaves the parameter unchanged.
                                if (int.TryParse(parts[0], out int first1))
                                {
                                    int first = int.Parse(parts[0]);
                                    int second = 0;

                                    if (int.TryParse(parts[1], out int second1))
                                    {
                                        second = int.Parse(parts[1]);
                                    }

                                    DateOnly dt1 = DateOnly.MinValue;

                                    // Codes outside 1 to 15 keep bok false, so the parameter keeps
                                    // its current value. For example, "4|30" sets the date to
                                    // today minus 30 days.
                                    switch (first)
                                    {
                                        case 1: // Esse mês
                                            dt1 = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
                                            bok = true;
                                            break;

                                        case 2: // Essa semana
                                            var today = DateOnly.FromDateTime(DateTime.Today);
                                            // Weekday returns 1 for the system's first day of the
                                            // week, so subtracting (weekday - 1) lands on that
                                            // day. If weeks start on Sunday and today is
                                            // Wednesday, weekday is 4 and the result is three days
                                            // back.
                                            var dayOfWeek = DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System);
                                            dt1 = today.AddDays(-dayOfWeek + 1);
                                            bok = true;
                                            break;

                                        case 3: // Esse ano
                                            dt1 = new DateOnly(DateTime.Today.Year, 1, 1);
                                            bok = true;
                                            break;

                                        case 4: // Ultimos X dias
                                            dt1 = DateOnly.FromDateTime(DateTime.Today).AddDays(-second);
                                            bok = true;
                                            break;

                                        case 5: // Ultimos X meses
                                            // Goes back n months and takes day 1; on the 15th with
                                            // "5|2", the result is the first day of the month two
                                            // months earlier.
                                            var prevMonth = DateTime.Today.AddMonths(-second);
                                            dt1 = new DateOnly(prevMonth.Year, prevMonth.Month, 1);
                                            bok = true;
                                            break;

                                        case 6: // Final desse mês
                                            var lastMonth = DateTime.Today;
                                            // Uses DaysInMonth so the day is valid in every month,
                                            // e.g. 29 in a leap-year February.
                                            dt1 = new DateOnly(lastMonth.Year, lastMonth.Month, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month));
                                            bok = true;
                                            break;

                                        case 7: // Final desse ano
                                            dt1 = new DateOnly(DateTime.Today.Year, 12, 31);
                                            bok = true;
                                            break;

                                        case 8: // Começo ano passado
                                            dt1 = new DateOnly(DateTime.Today.AddYears(-1).Year, 1, 1);
                                            bok = true;
                                            break;

                                        case 9: // Final ano passado
                                            dt1 = new DateOnly(DateTime.Today.AddYears(-1).Year, 12, 31);
                                            bok = true;
                                            break;

                                        case 10: // Termino mês passado
                                            var prevMonthEnd = DateTime.Today.AddMonths(-1);
                                            dt1 = new DateOnly(prevMonthEnd.Year, prevMonthEnd.Month, DateTime.DaysInMonth(prevMonthEnd.Year, prevMonthEnd.Month));
                                            bok = true;
                                            break;

                                        case 11: // fim da semana
                                            var todayes = DateOnly.FromDateTime(DateTime.Today);
                                            var sunday = DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System);
                                            // Same week start as code 2, plus six days, so with
                                            // Sunday-first weeks this is the Saturday of the
                                            // current week.
                                            dt1 = todayes.AddDays(-sunday + 1).AddDays(6);
                                            bok = true;
                                            break;

                                        case 12: // Hoje
                                            dt1 = DateOnly.FromDateTime(DateTime.Today);
                                            bok = true;
                                            break;

                                        case 13: // Ontem
                                            // Adds n days to today, so "13|-1" gives the day
                                            // before today and a positive n moves forward.
                                            dt1 = DateOnly.FromDateTime(DateTime.Today).AddDays(second);
                                            bok = true;
                                            break;

                                        case 14: // X MES
                                            // Shifts today by n months (code 14) or, below, by n
                                            // years (code 15), keeping the day where the calendar
                                            // allows it.
                                            dt1 = DateOnly.FromDateTime(DateTime.Today.AddMonths(second));
                                            bok = true;
                                            break;

                                        case 15: // X ANO
                                            dt1 = DateOnly.FromDateTime(DateTime.Today.AddYears(second));
                                            bok = true;
                                            break;
                                    }

                                    if (bok)
                                    {
                                        // Every rule produces a date only, so the value becomes a
                                        // DateTime at midnight.
                                        p.Value = dt1.ToDateTime(TimeOnly.MinValue); // horário zerado
                                    }
                                }

                            }
                            else
                            {
                                // With no configured rule, only DateTime parameters get a default
                                // of today; parameters of other types keep their XML value.
                                if (p.Type == typeof(System.DateTime))
                                {
                                    p.Value = System.DateTime.Today;
                                    grava_log_whats("dia atual", p.Value.ToString(), "", "", "");
                                }
                            }
                        }
                        catch
                        {

                        }

                        icount = 6;

                        try // PARA CAPTURAR O ERRO
                        {
                            // parametrosdireto is a comma-separated list of parameter names that
                            // the request query string may override.
                            if (!string.IsNullOrEmpty(Strings.Trim(parametrosdireto)))
                            {
                                string[] listarr = Strings.Split(parametrosdireto, ",");

                                for (var ix = 0; ix <= listarr.Length - 1; ix++)
                                {
                                    icount = 66;

                                    if (p.Name == Strings.Trim(listarr[ix]))
                                    {
                                        string values = Request.Query[listarr[ix]];
                                        if (!string.IsNullOrEmpty(Strings.Trim(values)))
                                        {
                                            icount = 67;
                                            // Values that parse as dates are stored as DateTime;
                                            // anything else is stored as the raw query string.
                                            if (Information.IsDate(values))
                                            {
                                                var d1 = System.DateTime.Parse(values);
                                                p.Value = d1;
                                            }
                                            else
                                            {
                                                p.Value = values;
                                            }

                                        }
                                    }
                                }
                            }

                            icount = 68;
                        }
                        catch (Exception ex)
                        {
                            grava_log("Erro em parametros direto..: " + icount + "", ex.Message, "", 0);
                        }

                        grava_log_whats("param", p.Name, p.Value.ToString(), "", "");

                        // Only parameters with a non-empty value are added to the export state, so
                        // empty ones keep the dashboard's own handling.
                        if (!string.IsNullOrEmpty(p.Value.ToString()))
                        {
                            state.Parameters.Add(new DevExpress.DashboardCommon.DashboardParameterState(p.Name, p.Value, p.Type));
                        }

                        icount = 71;
                    }
                    catch (Exception ex)
                    {
                        grava_log("Erro em parametros..: " + icount + "", ex.Message, "", 0);
                    }
                }

                string result = string.Join(" | ", state.Parameters.Select(p => $"{p.Name}={p.Value ?? "NULL"}"));

                /* Gera Excell da visão do Dash */
                if (!string.IsNullOrEmpty(dashboardCurrentId))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // A fresh DI scope supplies a configurator for this export only, and its
                        // settings do not leak into other requests.
                        using (IServiceScope scope = ProgramGlobal.ServiceProvider.CreateScope())
                        {
                            var configurator = scope.ServiceProvider.GetRequiredService<DashboardConfigurator>();
                            grava_log_whats("geradados-2", dashboardCurrentId, "", "", "");

                            configurator.DataSourceCacheEnabled = true;

                            configurator.AllowExecutingCustomSql = true;

                            CustomProvider customProvider = new CustomProvider();
                            // Fills customProvider with this company, module and login's
                            // connections before it becomes the configurator's connection-string
                            // provider.
                            CarregaConexoes_whats(configurator, empresa, modulo, customProvider, login);

                            configurator.SetConnectionStringsProvider(customProvider);
                            // Storage rooted at the same DashboardWeb folder as xmlPath. The
                            // exporter loads the dashboard by id from here; the object loaded
                            // earlier only supplies the parameter list.
                            IEditableDashboardStorage DashboardStorage = new UserSpecificDataSourceStorageExported(webAppPath + "/DashboardWeb", empresa, modulo); // storage carregando XML
                            configurator.SetDashboardStorage(DashboardStorage);


                            DevExpress.DashboardWeb.WebDashboardExporter ExportDash = new DevExpress.DashboardWeb.WebDashboardExporter(configurator);

                            using (MemoryStream stream = new MemoryStream())
                            {
                                // Passing the collected state applies the resolved parameter
                                // values to the exported data.
                                ExportDash.ExportToExcel(dashboardCurrentId, stream, state);
                                stream.Position = 0;

                                // SaveFile copies from the current position, which is why the
                                // position is reset before it. Its errors are swallowed, so a
                                // failed temp write does not stop the JSON result.
                                SaveFile(stream, mpathr() + "/temp/" + dashboardCurrentId + ".xlsx");
                                stream.Position = 0;

                                grava_log_whats("gera7b", "", "", "", "");

                                byte[] excelBytes = stream.ToArray();

                                Dictionary<string, DataTable> abasNaoVazias = new Dictionary<string, DataTable>();
                                bool bokdash = false;


                                using (var ms1 = new MemoryStream(excelBytes))
                                using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(ms1))
                                {
                                    // UseHeaderRow turns each sheet's first row into column names,
                                    // so headers are never counted as data and become the JSON
                                    // keys.
                                    var result1 = reader.AsDataSet(new ExcelDataReader.ExcelDataSetConfiguration
                                    {
                                        ConfigureDataTable = _ => new ExcelDataReader.ExcelDataTableConfiguration
                                        {
                                            UseHeaderRow = true
                                        }
                                    });


                                    // The search stops at the first non-zero number or non-blank
                                    // non-numeric cell. Even so, every sheet with at least one row
                                    // is still added. As a result, a sheet holding only zeros
                                    // appears in the JSON whenever any other sheet has data.
                                    foreach (DataTable table in result1.Tables)
                                    {
                                        if (table.Rows.Count == 0)
                                        {
                                            continue;
                                        }

                                        foreach (DataRow row in table.Rows)
                                        {
                                            foreach (var item in row.ItemArray)
                                            {
                                                if (item != null && item != DBNull.Value)
                                                {
                                                    // Se for número e dif. de ZERO, consideramos com dados
                                                    if (double.TryParse(item.ToString(), out double valorNum))
                                                    {
                                                        if (valorNum != 0)
                                                        {
                                                            bokdash = true;
                                                            break;
                                                        }
                                                    }
                                                    else if (!string.IsNullOrWhiteSpace(item.ToString()) && !double.TryParse(item.ToString(), out double outVal))
                                                    {
                                                        // Se tem texto real (nem vazio, nem número), consideramos com dados
                                                        bokdash = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            if (bokdash)
                                                break;
                                        }

                                        abasNaoVazias[table.TableName] = table;
                                    }

                                    // SEM_DADOS means every cell of every sheet was null, blank or
                                    // numerically zero.
                                    string resultadoJson = bokdash ? MontarJsonParaIA(abasNaoVazias) : "{\"status\":\"SEM_DADOS\",\"mensagem\":\"\"}";
                                    return resultadoJson;
                                }

                            }
                        }
                    }
                }

                // Reached only when the dashboard id is empty, because the export block returns on
                // every other path.
                return "{\"status\":\"ERRO\",\"mensagem\":\"Falha ao obter dados!\"}";
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, and then falls through
                // to the ERRO response.
                grava_log_whats("Erro Whats2: " + ex.ToString(), "", "", "", "");
            }
            return "{\"status\":\"ERRO\",\"mensagem\":\"Falha ao obter dados!\"}";

        }

        /// <summary>
        /// Produces one JSON object keyed by sheet name. Each value is an array of row objects
        /// keyed by column name, and DBNull becomes null. A sheet "A" with one row of Total 12
        /// serializes as {"A":[{"Total":12}]}.
        /// </summary>
        private string MontarJsonParaIA(Dictionary<string, DataTable> dados)
        {
            var resultado = new Dictionary<string, object>();

            foreach (var (nomeAba, tabela) in dados)
            {
                var linhas = new List<Dictionary<string, object>>();

                foreach (DataRow linha in tabela.Rows)
                {
                    var dict = new Dictionary<string, object>();
                    foreach (DataColumn coluna in tabela.Columns)
                    {
                        var valor = linha[coluna];
                        dict[coluna.ColumnName] = valor == DBNull.Value ? null : valor;
                    }
                    linhas.Add(dict);
                }

                resultado[nomeAba] = linhas;
            }

            return JsonSerializer.Serialize(resultado);
        }

        /// <summary>
        /// An OpenXml counterpart to the scan in geradados. Sheets with one row or fewer are
        /// skipped, the first row is treated as the header, and numbers are parsed with the
        /// invariant culture. It returns true at the first non-zero number or non-numeric text, and
        /// false when only blanks and zeros are found.
        /// </summary>
        private bool VerificarSeDashboardTemDados(byte[] excelBytes)
        {
            using (var fs = new MemoryStream(excelBytes))
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(fs, false))
            {
                var wbPart = doc.WorkbookPart;
                var sheets = wbPart.Workbook.Sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>();

                foreach (var sheet in sheets)
                {
                    var wsPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)wbPart.GetPartById(sheet.Id);
                    var rows = wsPart.Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>()?
                                    .Elements<DocumentFormat.OpenXml.Spreadsheet.Row>().ToList();

                    if (rows == null || rows.Count <= 1)
                        continue;

                    foreach (var row in rows.Skip(1)) // Pula o cabeçalho
                    {
                        foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                        {
                            string? value = ObterValorCelula(cell, wbPart);
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out double valNum))
                                {
                                    if (valNum == 0)
                                        continue; // Ignora zero isolado!
                                    else
                                        return true; // Encontrou número diferente de zero
                                }
                                else
                                {
                                    return true; // Texto real, conta como dado
                                }
                            }
                        }
                    }
                }
            }

            return false; // Só vazio / zeros
        }


        /// <summary>
        /// Cells typed as shared strings hold an index into the workbook's string table, which is
        /// resolved to its text here. Other cells, and shared strings when no table exists, return
        /// the raw stored text, and a cell with no value returns "".
        /// </summary>
        private string ObterValorCelula(DocumentFormat.OpenXml.Spreadsheet.Cell cell, DocumentFormat.OpenXml.Packaging.WorkbookPart workbookPart)
        {
            if (cell.CellValue == null)
                return string.Empty;

            string value = cell.CellValue.InnerText;

            if (cell.DataType != null && cell.DataType.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString)
            {
                var sharedStringTable = workbookPart.SharedStringTablePart?.SharedStringTable;
                if (sharedStringTable != null && int.TryParse(value, out int sharedStringIndex))
                {
                    value = sharedStringTable.ElementAt(sharedStringIndex).InnerText;
                }
            }

            return value;
        }


        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator, so "/srv/a" does
        /// not match "/srv/ab/f". The comparison ignores case, and an empty base falls back to the
        /// root "/". For example, "/srv/a/../b/f" resolves to "/srv/b/f" and fails against base
        /// "/srv/a".
        /// </summary>
        private static bool CaminhoDentroDe(string pastaBase, string caminho)
        {
            string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(pastaBase) ? "/" : pastaBase);
            if (!Path.EndsInDirectorySeparator(baseCompleta))
                baseCompleta += Path.DirectorySeparatorChar;
            return Path.GetFullPath(caminho).StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Number of days in the month of the given date, e.g. 28 for February of a non-leap year.
        /// </summary>
        public int ultimo_dia(DateTime data)
        {
            return System.DateTime.DaysInMonth(data.Year, data.Month);
        }

        /// <summary>
        /// File.Create overwrites an existing file. Copying starts at the stream's current
        /// position, and any I/O exception is discarded, so the caller never learns whether the
        /// write succeeded.
        /// </summary>
        void SaveFile(MemoryStream stream, string path)
        {
            try
            {
                using (var fs = System.IO.File.Create(path))
                {
                    stream.CopyTo(fs);
                }
            }
            catch (Exception ex)
            {

            }
        }

        string LCase(string v)
        {
            // Lowercases with the current culture's rules.
            return v.ToLower();
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal, e.g. "d'agua"
        /// becomes "d''agua". Null becomes "".
        /// </summary>
        static string SqlTexto(string? v)
        {
            return (v ?? "").Replace("'", "''");
        }

        /// <summary>
        /// True when the text parses as a double in the current culture or as the words
        /// "True"/"False". Null or any other text gives false.
        /// </summary>
        internal static bool IsNumeric(object? expression)
        {
            if (expression is null)
                return false;

            if (double.TryParse(expression.ToString(), out _))
                return true;

            if (bool.TryParse(expression.ToString(), out _))
                return true;

            return false;
        }


        string Trim(string v)
        {
            return v.Trim();
        }

        /// <summary>
        /// Returns the replaced text typed as object?, so callers assigning it to a parameter value
        /// store a plain string.
        /// </summary>
        object? Replace(string v1, string v2, string v3)
        {
            return v1.Replace(v2, v3);
        }
    }
}
