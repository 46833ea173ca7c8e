/*
 * Runs a scheduled job that exports listed dashboards or single dashboard items to files, or turns
 * a dashboard's Excel export into indicators for an AI analysis, and then delivers the results by
 * SMTP email, Telegram and, for some analysis kinds, a per-company WhatsApp integration.
 * ExecuteSendEmailDashboard drives the whole flow: it filters by weekday, takes a per-minute row
 * lock in a local SQLite file, and builds a synthetic HttpContext and ContextManager values. It
 * then configures a DashboardConfigurator whose DataLoading, ConfigureDataConnection and
 * ExcelDataSourceBeforeFill events are handled by methods of this class, and collects exported
 * file paths in one list. That list feeds EnviarDashboardUsuario and the Telegram loop, while the
 * AI text travels separately through planhilha into the email and SendMessage. The event handlers
 * read company, login and module from ContextManager and the inherited modulo field, so those must
 * be set before any export runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Excel;
using Docnet.Core;
using Docnet.Core.Models;
using ExcelDataReader;
using GoogleApi;
using Hangfire;
using iText.Html2pdf;
using iText.Kernel.Pdf;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using PageSize = iText.Kernel.Geom.PageSize;
using Size = System.Drawing.Size;
using TelleNo.Architecture.Web;


namespace BIWebIA {
    /// <summary>
    /// Inherits logging, ini reading, SQL helpers and the modulo field from BaseController; the
    /// scheduled method and the dashboard event handlers it attaches run on the same instance, so
    /// the modulo value set by the job is the one the handlers read.
    /// </summary>
    public class EmailDashboardJob : BaseController {
        
        #region ExecuteSendEmailDashboard

        /// <summary>
        /// Scheduled entry point; every schedule field arrives as a string and is parsed here.
        /// DisableConcurrentExecution makes Hangfire hold a distributed lock on this method with a
        /// 900-second timeout, so overlapping runs wait for each other; the SQLite lock further
        /// down also skips a repeat of the same schedule within one minute.
        /// </summary>
        [Hangfire.DisableConcurrentExecution(900)]
        [AutomaticRetry(Attempts = 0)] // Desabilita os retries automáticos do Hangfire
        public async Task ExecuteSendEmailDashboard(
            string empresa, string projeto,
            string agendamentoTipo, string agendamentoTempo,
            string agendamentoDescricao,
            string agendamentoAssunto, string agendamentoCorpo,
            string agendamentoUsuariosPara,
            string agendamentoDashboards, string agendamentoComps,
            string modoclassico = "",
            string diasSemana = "") {
            // Before anything else, a missing whatsapp.db is replaced by renaming whatsapp_novo.db
            // into its place; if that file is absent too, File.Move throws, the error is logged
            // through grava_log_job and the job carries on.
            try {
                if (!System.IO.File.Exists($"{mpathr()}/..//BIWebIAdb/whatsapp.db")) {
                    System.IO.File.Move($"{mpathr()}/..//BIWebIAdb/whatsapp_novo.db",
                        $"{mpathr()}/..//BIWebIAdb/whatsapp.db");
                }
            }
            catch (Exception ex) {
                grava_log_job("erro ao preparar banco whatsapp", ex.Message, "", 0);
            }

            // The inherited modulo field is read later by the lock key, connection loading,
            // dashboard storage and the Excel cache keys in DefaultOnExcelDataSourceBeforeFill, so
            // it must be set before any of them run.
            modulo = projeto;
            var filePath = new List<string>();
            // ctx is a 32-character hex id unique to this run; it is stored in HttpContext.Items,
            // sent in both headless render URLs, and used in the final finally to clear the run's
            // context.
            var ctx = Guid.NewGuid().ToString("N");

            // Cria contexto falso
            var accessor = ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
            // A job has no incoming request, so a DefaultHttpContext is built and assigned to the
            // shared IHttpContextAccessor; code that reads the accessor during this run sees these
            // headers and items instead of a null context.
            var httpContext = new DefaultHttpContext();

            // Simula o contextmybi. no response do rawHttpResponseOut
            var browserContextToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

            // simula cookie real no request
            httpContext.Request.Headers.Cookie = ".MyBI.ContextBrowser=" + browserContextToken;

            // garante ctx disponível no HttpContext.Items
            httpContext.Items["ctx"] = ctx;

            accessor.HttpContext = httpContext;

            // Check if agendamentoDiasDaSemana is null or empty and skip if agendamentoDiasDaSemana is like *Monday**
            if ((!string.IsNullOrEmpty(diasSemana) && diasSemana != string.Empty)) {
                // DayOfWeek renders as its English name, so diasSemana is matched by substring:
                // with "Monday;Friday" a Wednesday run returns here before any lock or export,
                // while an empty diasSemana lets the job run on every day.
                if (!diasSemana.Contains($"{DateTime.Now.DayOfWeek}")) {
                    return;
                }
            }

            // The lock database sits next to the application binaries, not under mpathr(), so
            // every run from the same deployment shares one JobLocks.sqlite file.
            var dbPath = Path.Combine(AppContext.BaseDirectory, "JobLocks.sqlite");
            var connectionString = $"Data Source={dbPath};";

            // The connection stays open through export and delivery, but the lock row is not
            // deleted by key anywhere in this class; it expires only through the two-minute
            // cleanup performed by a later run.
            using (var conn = new SQLiteConnection(connectionString)) {
                conn.Open();
                SetPragmas(conn);

                using (var cmd = conn.CreateCommand()) {
                    // Verificar se a tabela já existe com a coluna JobKey
                    cmd.CommandText = @"SELECT COUNT(*) FROM pragma_table_info('JobExecutionLock') WHERE name='JobKey';";
                    bool tabelaAntiga = Convert.ToInt32(cmd.ExecuteScalar()) > 0;

                    // Aqui, recriando a tabela para refletir o novo PK
                    if (tabelaAntiga) {
                        cmd.CommandText = "DROP TABLE JobExecutionLock;";
                        cmd.ExecuteNonQuery();
                    }

                    // Cria a tabela novamente com o novo PK composto
                    cmd.CommandText = @"
        CREATE TABLE IF NOT EXISTS JobExecutionLock (
            Company      TEXT NOT NULL,
            Modulo       TEXT NOT NULL,
            DashboardId  TEXT NOT NULL,
            ComponentId  TEXT NOT NULL,
            Whatsapp     TEXT NOT NULL,
            Condition    TEXT NOT NULL,  -- MD5 da condition
            SlotMinuto   TEXT NOT NULL,  -- yyyyMMddHHmm
            StartedAt    TEXT NOT NULL,
            PRIMARY KEY (Company, Modulo, DashboardId, ComponentId, Whatsapp, Condition, SlotMinuto)
        );";
                    cmd.ExecuteNonQuery();

                    // Limpeza de locks antigos
                    cmd.CommandText = @"DELETE FROM JobExecutionLock WHERE StartedAt < datetime('now', '-2 minutes');";
                    // StartedAt is written with datetime('now'), which SQLite produces as UTC
                    // text, and this cleanup compares against the same function, so the two-minute
                    // window does not depend on the server's local time; rows younger than two
                    // minutes keep blocking their key.
                    cmd.ExecuteNonQuery();

                    // TENTAR ADQUIRIR O LOCK
                    string lockKey =
                        $"{empresa}_{this.modulo}_{agendamentoDashboards}_{agendamentoComps}_{agendamentoUsuariosPara}_{DateTime.Now.ToString("yyyyMMddHHmm")}";

                    // Tenta obter o lock
                    if (!TryAcquireLock(conn, lockKey)) {
                        // lockKey joins six fields with '_' and TryAcquireLock splits them back by
                        // position. With empresa "e1", modulo "m1", dashboards "d1-d2", components
                        // "||" and recipients "k1,v1", the key is e1_m1_d1-d2_||_k1,v1_ plus the
                        // minute slot; an underscore inside any value moves the later fields into
                        // other columns. A false result means this schedule already ran in this
                        // minute slot, and the job ends quietly without exporting.
                        return;
                    }
                }

                // Everything after the lock is wrapped so failures are rethrown; with automatic
                // retries disabled, Hangfire marks the run failed and the lock row still blocks a
                // repeat in the same minute.
                try {

                    
                    // Grava no contexto
                    ContextManager.SetValue("lempresa", empresa);
                    // These ContextManager values stand in for a logged-in session: the Excel and
                    // Google Drive handlers read lempresa and login from here, and with login
                    // "adm" they form the cache keys checked in
                    // DefaultOnExcelDataSourceBeforeFill.
                    ContextManager.SetValue("modulo", projeto);
                    ContextManager.SetValue("dashboardid", "");
                    ContextManager.SetValue("login", "adm");
                    ContextManager.SetValue("adm", "sim");
                    ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
                    ContextManager.SetValue("ativarocultarmodocliente", "N");

                    // path is the project folder for this company and project; its DashboardWeb
                    // subfolder holds both the dashboard XML files read below and the storage
                    // handed to the configurator.
                    var path = $"{mpathr()}/{empresa}/intranet/{projeto}";

                    try
                    {
                        // A fresh DI scope gives this run its own DashboardConfigurator; the event
                        // handlers attached below live only as long as this scope, which is
                        // disposed when this try block ends.
                        using var scope = ProgramGlobal.ServiceProvider.CreateScope();
                        var dashboarconfigurator =
                            scope.ServiceProvider.GetRequiredService<DashboardConfigurator>();
                        // setting starts at 768 and may be replaced by a fixed layout height read
                        // from a dashboard XML; it is converted to an integer and passed to
                        // EnviarDashboardUsuario only after all dashboards, so the last dashboard
                        // with a numeric fixed height wins.
                        var setting = 768.ToString();
                        dashboarconfigurator.DataSourceCacheEnabled = false;
                        dashboarconfigurator.AllowExecutingCustomSql = true;

                        // Connections are loaded into the provider by CarregaConexoes_whats before
                        // it is registered, so the configurator has them from its first data
                        // request.
                        var provider = new CustomProvider();
                        CarregaConexoes_whats(dashboarconfigurator, empresa, modulo, provider, "");
                        dashboarconfigurator.SetConnectionStringsProvider(provider);
                        dashboarconfigurator.SetDashboardStorage(new UserSpecificDataSourceStorageExported(
                            path + "/DashboardWeb", empresa, modulo));

                        // Handlers are attached after storage and connections are set; they fire
                        // during the export calls below, resolving extract files, Excel uploads
                        // and Google Drive sheets for this company.
                        dashboarconfigurator.ConfigureDataConnection += dash_config;
                        dashboarconfigurator.DataLoading += dataloading;
                        dashboarconfigurator.ExcelDataSourceBeforeFill += DefaultOnExcelDataSourceBeforeFill;

                        // planhilha carries the AI answer text from the analysis branch to the
                        // email attachment and to SendMessage; downloadworkbook holds the most
                        // recent Excel export and is disposed in the finally below.
                        var planhilha = "";
                        var downloadworkbook = new MemoryStream();

                        try {
                            // USUARIOS DESTINATARIOS
                            var usuarios = agendamentoUsuariosPara.Split("++");
                            // agendamentoUsuariosPara is a list of key,value pairs separated by
                            // "++". For "k1,v1++k2" the result is (k1, v1) and (k2, k2): a missing
                            // second part throws IndexOutOfRangeException, which the catch turns
                            // into value = key. An empty second part, as in "k3,", leaves value
                            // unset. Empty entries and a bare "," are skipped.
                            var usuarios2 = new List<ItemsDictionary>();
                            foreach (var us in usuarios) {
                                if (!string.IsNullOrEmpty(us) & us != ",") {
                                    var us2 = new ItemsDictionary();
                                    us2.key = us.Split(",")[0];
                                    try {
                                        if (!string.IsNullOrEmpty(us.Split(",")[1])) {
                                            us2.value = us.Split(",")[1];
                                        }
                                    }
                                    catch {
                                        // Falling back to the key keeps a value for
                                        // EnviarDashboardUsuario, whose To list reads only value;
                                        // Telegram destinations are looked up by key instead.
                                        us2.value = us.Split(",")[0];
                                    }

                                    usuarios2.Add(us2);
                                }
                            }

                            // DASHBOARDS NA AGENDA
                            var dashboards = agendamentoDashboards.Split("-");
                            // Dashboard ids arrive separated by "-"; "d1-d2" yields two entries
                            // and empty pieces from doubled or trailing dashes are dropped, so an
                            // id containing '-' would be split into two ids.
                            var dashboards2 = new List<ItemsDictionary>();
                            foreach (var dash in dashboards) {
                                if (!string.IsNullOrEmpty(dash)) {
                                    var dash2 = new ItemsDictionary();
                                    dash2.value = dash;
                                    dashboards2.Add(dash2);
                                }
                            }

                            dashboarconfigurator.DataSourceCacheEnabled = false;
                            dashboarconfigurator.AllowExecutingCustomSql = true;

                            var exportdashOptions = new DevExpress.DashboardCommon.DashboardPdfExportOptions();

                            // dashboards
                            foreach (var dash in dashboards2) {
                                // An empty DashboardState passes no filter or parameter values of
                                // its own into the exports below.
                                var dashboardState = new DevExpress.DashboardCommon.DashboardState();
                                var componentes = agendamentoComps.Split("-");
                                // The component list is shared by every dashboard in the schedule.
                                // When it holds only '|' characters, as in "||", each whole
                                // dashboard is exported; otherwise each '-'-separated component id
                                // is exported from every listed dashboard.
                                if (componentes.Length == 0 ||
                                    agendamentoComps.Replace("|", "") == "") // Todos do Dashboard
                                {
                                    var setting2 = "false";
                                    if (setting2 == "") {
                                        setting2 = Trim(decifrar(
                                            rread($@"{path}/configDashboardEmail.ini",
                                                "usar_modo_classico_layout_pdf_exportacao", ""), false, false, ""));
                                    }

                                    // In the whole-dashboard branch nothing is exported when there
                                    // are no recipients; the component branch below has no such
                                    // check.
                                    if (usuarios2.Count > 0) {
                                        var docfilename = path + $@"/DashboardWeb/{dash.value}.xml";
                                        docfilename = docfilename.Replace(@"/", @"/");
                                        // XDocument.Load throws for a missing or malformed file;
                                        // that exception is not caught locally and ends the job
                                        // through the outer catch.
                                        var docxml = XDocument.Load(docfilename);

                                        try {
                                            // 1. Obter o elemento Height dentro de Dashboard/LayoutOptions
                                            XElement mode = docxml
                                                .Descendants("Dashboard")
                                                .Descendants("LayoutOptions")
                                                .Descendants("Height")
                                                .FirstOrDefault(d => (string)d.Attribute("Mode") == "Fixed");


                                            // The height is used only when some Height element
                                            // under LayoutOptions has Mode="Fixed"; the value
                                            // itself is taken from the first Height element. A
                                            // missing Value attribute throws and is swallowed,
                                            // leaving setting unchanged.
                                            if (mode is not null) {
                                                var hvalue = docxml
                                                    .Descendants("Dashboard")
                                                    .Descendants("LayoutOptions")
                                                    .Descendants("Height")
                                                    .Select(d => d.Attribute("Value").Value)
                                                    .FirstOrDefault();
                                                // Information.IsNumeric accepts strings such as
                                                // "900", so setting becomes "900" and is later
                                                // converted with Conversions.ToInteger.
                                                if (Information.IsNumeric(hvalue)) {
                                                    setting = hvalue;
                                                }
                                            }
                                        }
                                        catch (Exception ex) {
                                        }

                                        if (!string.IsNullOrEmpty(dash.value)) {
                                            var stream = new System.IO.MemoryStream();
                                            var exporter = new DevExpress.DashboardWeb.WebDashboardExporter(
                                                dashboarconfigurator);
                                            // dn is a second-resolution timestamp in the export
                                            // file names so separate runs produce separate files;
                                            // SaveFile overwrites, so two exports with the same
                                            // name in the same second replace each other.
                                            var dn = DateTime.Now.ToString("yyyyMMddHHmmss");

                                            // These six descriptions switch from file export to
                                            // analysis: the dashboard is exported to Excel,
                                            // flattened into indicators and sent to GerarIASaude,
                                            // and nothing is added to filePath, so what is
                                            // delivered is the returned text rather than dashboard
                                            // images.
                                            if (agendamentoDescricao == "insight" ||
                                                agendamentoDescricao == "ia" ||
                                                agendamentoDescricao == "mydiv" ||
                                                agendamentoDescricao == "anomalias" ||
                                                agendamentoDescricao == "saude" ||
                                                agendamentoDescricao == "recomendacao") {
                                                // usa Excel da planilha para IA
                                                downloadworkbook = new MemoryStream();
                                                exporter.ExportToExcel(dash.value, downloadworkbook, dashboardState);
                                                // The workbook stream is rewound before reading.
                                                // Each dashboard gets a fresh stream, so no bytes
                                                // of an earlier export remain.
                                                downloadworkbook.Position = 0;
                                                // ExcelDataReader reads every worksheet with its
                                                // first row as column names, producing one DataTable
                                                // per sheet named after that sheet; each table is
                                                // flattened into indicator rows below.
                                                using var reader = ExcelReaderFactory.CreateReader(downloadworkbook);
                                                var dataset = reader.AsDataSet(new ExcelDataSetConfiguration()
                                                    { ConfigureDataTable = _ => new ExcelDataTableConfiguration() { UseHeaderRow = true } });
                                                var indicadores = new List<TelleNo.Architecture.Web.Controllers.IndicadorSaudeDto>();

                                                foreach (DataTable table in dataset.Tables) {
                                                    if (table.Rows.Count == 0 || table.Columns.Count == 0)
                                                        continue;

                                                    // A sheet holding a single value under one header
                                                    // becomes one indicator whose soma is that value and
                                                    // whose media and max are zero.
                                                    if (table.Columns.Count == 1 && table.Rows.Count == 1) {
                                                        indicadores.Add(new TelleNo.Architecture.Web.Controllers.IndicadorSaudeDto {
                                                            item = table.TableName,
                                                            campo = table.Columns[0].ColumnName,
                                                            soma = ParseDecimal(table.Rows[0][0]),
                                                            media = 0,
                                                            max = 0
                                                        });
                                                        continue;
                                                    }

                                                    foreach (DataRow row in table.Rows) {
                                                        // For other sheets the first column is the label and
                                                        // the rest are numbers. A row ["Norte", "2K", "3,5"]
                                                        // gives values 2000 and 3.5, so soma 2003.5, media
                                                        // 1001.75 and max 2000; null and DBNull cells are
                                                        // dropped before averaging, but text that fails to
                                                        // parse counts as 0.
                                                        var valores = row.ItemArray
                                                            .Skip(1)
                                                            .Where(v => v != null && v != DBNull.Value)
                                                            .Select(ParseDecimal)
                                                            .ToList();

                                                        // Rows with only a label and empty cells produce no
                                                        // indicator, which also keeps Average and Max from
                                                        // throwing on an empty sequence.
                                                        if (!valores.Any())
                                                            continue;

                                                        indicadores.Add(new TelleNo.Architecture.Web.Controllers.IndicadorSaudeDto {
                                                            item = table.TableName,
                                                            campo = row[0]?.ToString(),
                                                            soma = valores.Sum(),
                                                            media = valores.Average(),
                                                            max = valores.Max()
                                                        });
                                                    }
                                                }

                                                var pergunta = "";
                                                // Only the "ia" description sends a question, and it
                                                // comes from the modoclassico argument; the other
                                                // five send an empty question and pass
                                                // agendamentoDescricao as tp.
                                                if (agendamentoDescricao == "ia") {
                                                    pergunta = modoclassico;
                                                }

                                                var iaReq = new TelleNo.Architecture.Web.Controllers.GerarSaudeIARequest {
                                                    Pergunta = pergunta,
                                                    Prompt = "",
                                                    Indicadores = indicadores,
                                                    historico = null,
                                                    Resultado = null,
                                                    tp = agendamentoDescricao
                                                };

                                                // The controller is resolved from its own scope and
                                                // given a DefaultHttpContext whose RequestServices
                                                // is that scope, so services the action resolves
                                                // through HttpContext come from a live provider.
                                                using var scopeHttp = ProgramGlobal.ServiceProvider.CreateScope();
                                                var httpCtx = new DefaultHttpContext {
                                                    RequestServices = scopeHttp.ServiceProvider
                                                };


                                                var digestor =
                                                    scopeHttp.ServiceProvider
                                                        .GetRequiredService<DefaultWebController>();

                                                // ajuda muito em job/hangfire:
                                                digestor.ControllerContext = new ControllerContext {
                                                    HttpContext = httpCtx
                                                };

                                                // GerarIASaude is awaited inline, so the job waits
                                                // for the analysis before moving to the next
                                                // dashboard.
                                                var result = await digestor.GerarIASaude(iaReq);

                                                // pega o payload
                                                if (result is ObjectResult objResult) {
                                                    // Only an ObjectResult is read; its Value is
                                                    // accessed dynamically, so a payload without a
                                                    // message member throws a binder exception that ends
                                                    // the job through the outer catch. Any other result
                                                    // type leaves planhilha as it was.
                                                    dynamic dic = objResult.Value;
                                                    planhilha = dic.message;
                                                    var ok = dic.ok; // bool
                                                }
                                            }
                                            else {
                                                // Exported files go to App_Data/Export under
                                                // mpathr(); the directory is created on first use
                                                // and this class never deletes files from it.
                                                var dirOld = mpathr() + "/App_Data/Export/";
                                                if (!Directory.Exists(dirOld))
                                                    Directory.CreateDirectory(dirOld);

                                                // ✅ Detecta ECharts / CustomItem dentro do dashboard
                                                bool dashboardPossuiEChartsOuCustom =
                                                    DashboardPossuiEchartsOuCustom(path, dash.value);

                                                // Dashboards whose XML mentions ECharts or
                                                // customItem are captured as a PNG by the headless
                                                // renderer from the live page instead of going
                                                // through the DevExpress PDF exporter.
                                                if (dashboardPossuiEChartsOuCustom) {
                                                    var pngPath =
                                                        mpathr() + $@"/App_Data/Export/{dash.value}_{dn}.png";

                                                    // componentId is empty here, unlike the per-item
                                                    // call below, and login is empty in both calls; ctx
                                                    // ties the rendered request to this run.
                                                    var renderUrl = MontarUrlRenderDashboard(
                                                        dash.value,
                                                        empresa,
                                                        projeto,
                                                        "",
                                                        "",
                                                        ctx
                                                    );

                                                    grava_log(
                                                        "renderUrl ECharts dashboard",
                                                        renderUrl,
                                                        "",
                                                        1
                                                    );

                                                    // The capture is taken at 1920 by 1080 with the
                                                    // browser path from config.ini, or an empty path
                                                    // when none is set, and the base64 PNG is then
                                                    // written to pngPath.
                                                    var rendererDashboard = new DashboardHeadlessRenderer();
                                                    var dashboardBase64 = await rendererDashboard
                                                        .CapturarDashboardBase64Async(
                                                            renderUrl,
                                                            1920,
                                                            1080,
                                                            ObterChromeExecutablePath(),
                                                            false, // dashboard completo, não clique em expand
                                                            browserContextToken
                                                        );

                                                    await rendererDashboard.SalvarBase64PngAsync(
                                                        dashboardBase64,
                                                        pngPath
                                                    );

                                                    // The PNG path goes into filePath as it is;
                                                    // EnviarDashboardUsuario, looking for a .png beside
                                                    // each file, finds the file itself and both inlines
                                                    // and attaches it.
                                                    filePath.Add(pngPath);
                                                }
                                                else {
                                                    // Dashboard normal sem ECharts/CustomItem: pipeline antigo DevExpress PDF
                                                    exporter.ExportToPdf(
                                                        dash.value,
                                                        stream,
                                                        new Size(int.Parse("1024"), int.Parse("768")),
                                                        dashboardState,
                                                        exportdashOptions
                                                    );

                                                    // The PDF exported at 1024 by 768 into stream is
                                                    // copied to App_Data/Export as
                                                    // {dashboard}_{timestamp}.pdf and listed for
                                                    // delivery.
                                                    var documentEmailPath =
                                                        mpathr() + $@"/App_Data/Export/{dash.value}_{dn}.pdf";

                                                    // SaveFile uses MemoryStream.WriteTo, which copies
                                                    // the whole buffer regardless of Position.
                                                    stream.Position = 0;
                                                    SaveFile(stream, documentEmailPath);
                                                    filePath.Add(documentEmailPath);

                                                    // A second export renders the dashboard as a 1920 by
                                                    // 1080 image beside the PDF, with the same name and
                                                    // a .png extension; EnviarDashboardUsuario embeds
                                                    // that PNG inline in the email body.
                                                    var stream2 = new MemoryStream();

                                                    // gera png do dashboard inteiro usando exportador DevExpress
                                                    try {
                                                        exporter.ExportToImage(
                                                            dash.value,
                                                            stream2,
                                                            new Size(int.Parse("1920"), int.Parse("1080")),
                                                            dashboardState
                                                        );

                                                        stream2.Position = 0;
                                                        SaveFile(stream2, documentEmailPath.Replace("pdf", "png"));
                                                    }
                                                    catch {
                                                        // If image export throws, the first page of the PDF
                                                        // already in stream is rasterized with Docnet at 144
                                                        // dpi instead, so the email can still show a
                                                        // preview.
                                                        stream.Position = 0;
                                                        using var pngStream =
                                                            PdfToPng_Windows(stream, new Size(1920, 1080), 144);
                                                        System.IO.File.WriteAllBytes(
                                                            documentEmailPath.Replace(".pdf", ".png"),
                                                            pngStream.ToArray()
                                                        );
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                else // Selecionados do Dashboard
                                {
                                    // Each component id is exported separately from each
                                    // dashboard, one file per pair; an id "||" left over from
                                    // splitting is skipped.
                                    foreach (var comp in componentes) {
                                        if (!string.IsNullOrEmpty(comp) && comp != "||") {
                                            try {
                                                // Item ids are classified by name alone:
                                                // "ECharts2DChart-2" goes to the headless renderer
                                                // while "gridDashboardItem1" goes to the DevExpress
                                                // item exporter.
                                                bool EhItemEchartsOuCustom =
                                                    this.EhItemEchartsOuCustom(comp);
                                                if (EhItemEchartsOuCustom) {
                                                    // renderer Blazor/Playwright para ECharts/CustomItem
                                                    var pngPath =
                                                        mpathr() +
                                                        $@"/App_Data/Export/{dash.value}_{comp}_{DateTime.Now:yyyyMMddHHmmss}.png";

                                                    // Same URL as the whole-dashboard case but with
                                                    // componentId filled in, and the renderer call below
                                                    // passes true where the dashboard case passes false.
                                                    var renderUrl = MontarUrlRenderDashboard(
                                                        dash.value,
                                                        empresa,
                                                        projeto,
                                                        comp,
                                                        "",
                                                        ctx
                                                    );

                                                    grava_log(
                                                        "renderUrl ECharts componente",
                                                        renderUrl,
                                                        "",
                                                        1
                                                    );

                                                    var renderer = new DashboardHeadlessRenderer();
                                                    var base64 = await renderer.CapturarDashboardBase64Async(
                                                        renderUrl,
                                                        1920,
                                                        1080,
                                                        ObterChromeExecutablePath(),
                                                        true,
                                                        browserContextToken
                                                    );

                                                    await renderer.SalvarBase64PngAsync(
                                                        base64,
                                                        pngPath
                                                    );

                                                    filePath.Add(pngPath);
                                                }
                                                else {

                                                    // Each item gets its own exporter and stream;
                                                    // ExportDashboardItemToPdf writes only the selected
                                                    // item, which is saved as
                                                    // {dashboard}_{item}_{timestamp}.pdf.
                                                    var stream = new MemoryStream();
                                                    var exporter = new WebDashboardExporter(dashboarconfigurator);
                                                    exporter.ExportDashboardItemToPdf(dash.value, comp, stream);
                                                    stream.Position = 0;
                                                    var dn = DateTime.Now.ToString("yyyyMMddHHmmss");
                                                    var documentEmailPath = mpathr() +
                                                                            $@"/App_Data/Export/{dash.value}_{comp}_{dn}.pdf";
                                                    stream.Position = 0;
                                                    SaveFile(stream, documentEmailPath);
                                                    filePath.Add(documentEmailPath);
                                                    try {
                                                        var stream2 = new MemoryStream();
                                                        // The PNG beside the item PDF comes from
                                                        // ExportToImage on dash.value at 1920 by 1080, with
                                                        // rasterizing the item PDF's first page as the
                                                        // fallback.
                                                        exporter.ExportToImage(dash.value, stream2,
                                                            new Size(int.Parse("1920"), int.Parse("1080")),
                                                            dashboardState);
                                                        stream2.Position = 0;
                                                        SaveFile(stream2, documentEmailPath.Replace("pdf", "png"));
                                                    }
                                                    catch {
                                                        stream.Position = 0;
                                                        using var pngStream =
                                                            PdfToPng_Windows(stream, new Size(1920, 1080), 144);
                                                        System.IO.File.WriteAllBytes(
                                                            documentEmailPath.Replace(".pdf", ".png"),
                                                            pngStream.ToArray());
                                                    }
                                                }
                                            }
                                            catch (Exception ex) {
                                                // A failure on any item is logged and rethrown,
                                                // which stops the loop and skips every delivery step
                                                // below for this run.
                                                grava_log("Erro ao exportar componente agendado", ex.Message, "", 0);
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }

                            // Email goes first with all collected files, then each recipient key
                            // is resolved to Telegram destinations; a Telegram error throws after
                            // the email has already been sent, failing the job without undoing
                            // that delivery.
                            if (usuarios2.Count > 0) {
                                EnviarDashboardUsuario(usuarios2, filePath, agendamentoAssunto, agendamentoCorpo,
                                    empresa,
                                    projeto, Conversions.ToInteger(setting), modoclassico,planhilha);
                                var telegram = new TelleNo.Services.TelegramDelivery(this);
                                foreach (var usuario in usuarios2)
                                {
                                    // Only destinations starting with "tg:" are used in this loop;
                                    // other kinds returned by Recipients are ignored here.
                                    foreach (var destino in telegram.Recipients(empresa, usuario.key)
                                                 .Where(n => n.StartsWith("tg:")))
                                    {
                                        // The text is sent first, then every file in filePath to
                                        // the same destination; the first non-empty error string
                                        // stops the whole job.
                                        var erro = await telegram.Send(destino,
                                            agendamentoAssunto + "\n" + agendamentoCorpo, empresa, "", null);
                                        if (!string.IsNullOrEmpty(erro))
                                            throw new InvalidOperationException(erro);

                                        foreach (var file in filePath)
                                        {
                                            erro = await telegram.Send(destino, "", empresa, "", file);
                                            if (!string.IsNullOrEmpty(erro))
                                                throw new InvalidOperationException(erro);
                                        }
                                    }
                                }
                            }

                            // A message with the analysis PDF goes out only for these three
                            // descriptions and only when agendamentoTipo holds destinations,
                            // separated by ';' as SendMessage expects.
                            if ((agendamentoDescricao == "anomalias" || agendamentoDescricao == "saude" ||
                                 agendamentoDescricao == "recomendacao") && !string.IsNullOrEmpty(agendamentoTipo)) {


                                // Defaults are the literal "geral" and config.ini's tokenfree;
                                // when decifrar returns a non-empty value for the company row's
                                // tokenfree, both switch to the company name and that value.
                                var tokenfree = "geral";
                                var tokenfree2 = this.snull(this.cread("config.ini", "tokenfree", "", 0), "");
                                var tempex = ExecutaSQLDataTable("Select * from empresas where empresa='" + empresa?.Replace("'", "''") + "'", fconexaoemp(), "sqlite", "", "", 0, null);
                                if (tempex != null && tempex.Rows.Count > 0) {
                                    string tokenfreev = decifrar(this.snull(tempex.Rows[0]["tokenfree"], ""), false, false, "");
                                    if (!string.IsNullOrEmpty(tokenfreev)) {
                                        tokenfree2 = tokenfreev;
                                        tokenfree = empresa;
                                    }
                                }
                                
                                // Arguments map by position: agendamentoTipo is the destination
                                // list, agendamentoAssunto the message text and planhilha the HTML
                                // rendered into the PDF. SendMessage reports failures as a JSON
                                // result that is not inspected here, so they do not fail the job.
                                await SendMessage(
                                    "",
                                    agendamentoTipo,
                                    agendamentoAssunto,
                                    "",
                                    "",
                                    "",
                                    "",
                                    "",
                                    null, tokenfree, tokenfree2, empresa,planhilha);
                                
                            }
                        }
                        finally {
                            // The workbook stream is disposed even when delivery throws.
                            downloadworkbook.Dispose();
                            planhilha = null;
                        }
                    }

                    catch (Exception ex) {
                        // The stack trace goes to grava_log and the exception is rethrown
                        // unchanged so Hangfire records the failure; the finally then clears ctx
                        // from ContextManager whether the run succeeded or not.
                        grava_log("Erro em ExecuteSendEmailDashboard", ex.Message, ex.StackTrace, 0);
                        throw; // Re-lança para o Hangfire registrar
                    }
                    finally {
                        // Libera o contexto de execução
                        ContextManager.ClearContext(ctx);
                    }
                }
                catch(Exception ex) {
                    // This catch only rethrows; the using block still closes the SQLite connection
                    // on the way out.
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles DataLoading for object data sources. It looks up a connection row matching the
        /// data source name and the session company with an empty login; only rows of tipo "Excel"
        /// are served here, by reading a worksheet into e.Data. Other types and missing rows leave
        /// e.Data untouched, and every exception is logged and swallowed.
        /// </summary>
        protected void dataloading(object sender, DataLoadingWebEventArgs e) {
            try {
                var dt = new System.Data.DataTable();
                // Company comes from Session("lempresa") while login comes from ContextManager, so
                // both must be populated for the lookups below to match.
                var l_empresa = Session("lempresa");
                var login = ContextManager.GetValue("login");

                var datasourcename = e.DataSourceName;

                var tnome = datasourcename;


                var tempex = this.ExecutaSQLDataTable("Select * from conexoes where nome='" + tnome?.Replace("'", "''") + "' and empresa='" + l_empresa?.Replace("'", "''") + "' and login=''",
                    fconexaocon(), "sqlite", "", "", 0);
                if (tempex != null && tempex.Rows.Count > 0) {
                    string nome = snull(tempex.Rows[0]["nome"], "");
                    string tipo = snull(tempex.Rows[0]["tipo"], "");
                    if (tipo == "Excel") {
                        string servidor = decifrar(snull(tempex.Rows[0]["servidor"], ""));
                        string datasource = decifrar(snull(tempex.Rows[0]["datasource"], ""));
                        // The default file is upload/{servidor} under the company folder, with
                        // servidor and the sheet name taken from the connection row after
                        // decifrar.
                        string arqnome = mpathr() + "/" + l_empresa + "/upload/" + servidor;
                        grava_log("objeto", nome + "//" + servidor + "//" + datasource, arqnome);
                        try {
                            // A per-user override wins when the user row has an arquivoex that is
                            // neither empty nor "undefined" and upload/{login}/{arquivoex} exists;
                            // planilhaex then replaces the sheet name as well.
                            var tempex2 = this.ExecutaSQLDataTable("Select * from usuarios where usuario='" + login?.Replace("'", "''") + "' and empresa='" + l_empresa?.Replace("'", "''") + "'",
                                fconexaou(), "sqlite", "", "", 0);
                            if (tempex2 != null && tempex2.Rows.Count > 0) {
                                servidor = decifrar(snull(tempex2.Rows[0]["arquivoex"], ""));
                                grava_log("arq excel", servidor);
                                if (servidor != "" && servidor != "undefined") {
                                    var arqex = mpathr() + "/" + l_empresa + "/upload/" + login + "/" + servidor;
                                    if (System.IO.File.Exists(arqex)) {
                                        arqnome = arqex;
                                        datasource = decifrar(snull(tempex2.Rows[0]["planilhaex"], ""));
                                    }
                                }
                            }

                            try {
                                grava_log("excel2", arqnome);
                                // exceltodatatable catches its own errors and returns null, and a
                                // sheet name absent from the workbook also yields null, so e.Data
                                // may be assigned null.
                                dt = exceltodatatable(arqnome, datasource);
                            }
                            catch (Exception ex) {
                                grava_log("erro ao ler excel ", ex.ToString());
                            }

                            e.Data = dt;
                        }
                        catch (Exception ex) {
                            grava_log("erro ao ler excel-2 ", ex.ToString());
                        }
                    }
                }
            }
            catch (Exception ex) {
                grava_log("erro dataloading", ex.ToString());
            }
        }
        
        /// <summary>
        /// Opens the workbook read-only with FileShare.ReadWrite, so a file another process still
        /// holds open for writing can be read, and returns the worksheet named plan with the first
        /// row as headers.
        /// </summary>
        public DataTable exceltodatatable(string filePath, string plan) {
            var ed = new BaseController();
            try {
                // ExcelDataReader needs the code-pages encoding provider to decode legacy .xls
                // files on .NET Core, so it is registered before the reader is created.
                System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (IExcelDataReader excelReader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream)) {
                        // Use the AsDataSet extension method
                        var result = excelReader.AsDataSet(new ExcelDataSetConfiguration() {
                            ConfigureDataTable = (_) =>
                                new ExcelDataTableConfiguration() {
                                    UseHeaderRow = true
                                }
                        });
                        // DataSet.Tables[name] returns null when no sheet has that name, so the
                        // caller receives null rather than an exception.
                        var prim = result.Tables[plan];
                        return prim;
                    }
                }
            }
            catch (Exception ex) {
                ed.grava_log("erro exceltodatatable", ex.Message, "", 1);
            }


            return null;
        }

        /// <summary>
        /// Handles ExcelDataSourceBeforeFill for every Excel data source. Per-data-source keys in
        /// the company's TXTs/config ini choose the sheet, the uploaded file and the first row, and
        /// a non-empty readu("ustringWeb", login) value overrides the sheet name. If ContextManager
        /// holds a Google Drive file id cached for this login, module, company and data source, the
        /// sheet is downloaded from Drive and handed to DevExpress as an xlsx stream instead of a
        /// file.
        /// </summary>
        void DefaultOnExcelDataSourceBeforeFill(object sender,
            ExcelDataSourceBeforeFillWebEventArgs args) {
            // downloadedFromGoogle sets the failure policy in the catch: errors before the Drive
            // phase are logged and swallowed, leaving args with whatever was already assigned,
            // while errors from the Drive phase on are rethrown so the job fails.
            var downloadedFromGoogle = false;
            try {
                var ed = new BaseController();

                var lineschema = new string[]{};
                if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/" +
                                          ContextManager.GetValue("lempresa") + "/TXTs/config_" +
                                          ContextManager.GetValue("lempresa") + "_" +
                                          ContextManager.GetValue("login") +
                                          ".ini")) {
                    lineschema = System.IO.File.ReadAllLines(Directory.GetCurrentDirectory() + "/" +
                                                             ContextManager.GetValue("lempresa") + "/TXTs/config_" +
                                                             ContextManager.GetValue("lempresa") +
                                                             "_" + ContextManager.GetValue("login") +
                                                             ".ini");
                }

                var configFile = Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") +
                                 $@"/TXTs/config_{ContextManager.GetValue("lempresa")}.ini";
                configFile = configFile.Replace(@"/", @"/");
                var googleClientId =
                    ed.decifrar((ed.cread(Directory.GetCurrentDirectory() + "/" +
                                      ContextManager.GetValue("lempresa") + "/TXTs/config_" +
                                      ContextManager.GetValue("lempresa") +
                                      $@".ini", "google-clientid", "", 0)), false, false, "");
                var googleClientSecret =
                    ed.decifrar((ed.cread(Directory.GetCurrentDirectory() + "/" +
                                      ContextManager.GetValue("lempresa") + "/TXTs/config_" +
                                      ContextManager.GetValue("lempresa") +
                                      $@".ini", "google-clientsecret", "", 0)), false, false, "");
                var googleUrlRedirect =
                    ed.decifrar((ed.cread(Directory.GetCurrentDirectory() + "/" +
                                      ContextManager.GetValue("lempresa") + "/TXTs/config_" +
                                      ContextManager.GetValue("lempresa") +
                                      $@".ini", "google-urlredirect", "", 0)), false, false, "");
                var lempresa = ContextManager.GetValue("lempresa");
                // Keys are built from the data source name: for a source "Vendas" the ini is
                // searched for Vendas_datasource (sheet), Vendas_servidor (file under upload) and
                // Vendas_linhainicial (first row), each passed through decifrar and trimmed.
                var ustring = Strings.Trim(ed.decifrar(ed.rread(
                    ed.mpathr() + "\\" + ContextManager.GetValue("lempresa") + "\\TXTs\\config_" +
                    lempresa + ".ini",
                    ((DashboardExcelDataSourceBeforeFillEventArgs)args).DataSourceName + "_datasource", ""), false,
                    false,
                    ""));
                var servidor = Strings.Trim(ed.decifrar(ed.rread(
                    ed.mpathr() + "\\" + ContextManager.GetValue("lempresa") + "\\TXTs\\config_" +
                    lempresa + ".ini",
                    ((DashboardExcelDataSourceBeforeFillEventArgs)args).DataSourceName + "_servidor", ""), false,
                    false, ""));
                var linhainicial = Strings.Trim(ed.decifrar(ed.rread(
                    ed.mpathr() + "\\" + ContextManager.GetValue("lempresa") + "\\TXTs\\config_" +
                    lempresa + ".ini",
                    ((DashboardExcelDataSourceBeforeFillEventArgs)args).DataSourceName + "_linhainicial", ""), false,
                    false, ""));

                // The ustring context value is blanked before the per-user lookup; the sheet name
                // itself is kept in the local variable.
                ContextManager.SetValue("ustring", "");
                var ustring2 = ed.snull(ed.readu("ustringWeb", ContextManager.GetValue("login")), "");
                if (!string.IsNullOrEmpty(ustring2)) {
                    ustring = ustring2;
                }

                // sheetName is the same ExcelWorksheetSettings object that later receives a
                // CellRange, so setting CellRange after building sourceOptions still affects it.
                var sheetName = new ExcelWorksheetSettings(ustring);
                var sourceOptions = new ExcelSourceOptions(sheetName);
                sourceOptions.UseFirstRowAsHeader = true;

                ed.grava_log("aba", ustring);
                // When servidor is set, FileName points at upload/{servidor}; a missing file
                // clears FileName so the no-Drive check below treats it as having no local file.
                if (servidor != "") {
                    ((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName = ed.mpathr() + "\\" + lempresa + "\\upload\\" + (servidor);
                    if (!System.IO.File.Exists(((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName)) {
                        ((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName = "";
                    }
                }

                var empresa = ContextManager.GetValue("lempresa");
                var loginCtx = ContextManager.GetValue("login");

                // A numeric linhainicial starts the range at that row and runs to Excel's last
                // column and row; "3" gives A3:XFD1048576, so rows 1 and 2 are skipped and row 3
                // becomes the header.
                if (Information.IsNumeric(linhainicial)) {
                    sheetName.CellRange = "A" + (linhainicial.Trim()) + ":XFD1048576";
                }

                ((DashboardExcelDataSourceBeforeFillEventArgs)args).SourceOptions = sourceOptions;

                string dataSourceName = args.DataSourceName;
                // The Drive file id and sheet name are cached under keys like
                // adm_m1_e1_Vendas_FileId; in this job login is "adm", so only values stored under
                // that login are found.
                string cacheFilename = ContextManager.GetValue($"{loginCtx}_{modulo}_{empresa}_{dataSourceName}_Filename");
                string cacheFileId = ContextManager.GetValue($"{loginCtx}_{modulo}_{empresa}_{dataSourceName}_FileId");

                if (string.IsNullOrWhiteSpace(cacheFileId)) {
                    // Sem Google cache: usa o arquivo local, se houver
                    var fileName = ((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName;
                    // Without a Drive id, an empty FileName or an existing file keeps the local
                    // configuration; a named file that is absent is treated as an unidentifiable
                    // Drive sheet and fails the job.
                    if (string.IsNullOrEmpty(fileName) || System.IO.File.Exists(fileName)) {
                        return;
                    }

                    downloadedFromGoogle = true;
                    GoogleTokenService.Log("sem_fileid_job", lempresa, "datasource=" + dataSourceName + " filename=" + fileName);
                    throw new Exception("Google Drive: a planilha do datasource \"" + dataSourceName + "\" não pôde ser identificada.");
                }

                downloadedFromGoogle = true;

                // The access token is fetched with the company's Drive credentials read from the
                // ini, and both it and the refresh token are published in ContextManager before
                // the download.
                var accessToken = GoogleTokenService.GetAccessToken(
                    lempresa,
                    googleClientId,
                    googleClientSecret,
                    googleUrlRedirect);

                ContextManager.SetValue("google_access_token", accessToken);
                ContextManager.SetValue("google_refresh_token", GoogleTokenService.GetRefreshToken(lempresa));

                var googleClientInfo = GoogleTokenService.BuildClientInfo(
                    googleClientId,
                    googleClientSecret,
                    googleUrlRedirect);

                // Drive content replaces any local file: Stream and Xlsx format are set, the sheet
                // is named by the cached Filename value, and FileName is nulled so DevExpress
                // reads from the stream.
                var googleStream = BaixarPlanilhaGoogle(
                    lempresa,
                    googleClientInfo,
                    accessToken,
                    cacheFileId,
                    googleClientId,
                    googleClientSecret,
                    googleUrlRedirect);

                ((DashboardExcelDataSourceBeforeFillEventArgs)args).Stream = googleStream;
                ((DashboardExcelDataSourceBeforeFillEventArgs)args).StreamDocumentFormat = ExcelDocumentFormat.Xlsx;
                ((DashboardExcelDataSourceBeforeFillEventArgs)args).SourceOptions =
                    new ExcelSourceOptions(new ExcelWorksheetSettings(cacheFilename));
                ((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName = null;
            }
            catch (Exception e) {
                var errorEmpresa = ContextManager.GetValue("lempresa") ?? "";
                GoogleTokenService.Log("erro_before_fill_job", errorEmpresa, "datasource=" + ((DashboardExcelDataSourceBeforeFillEventArgs)args).DataSourceName + " " + e.ToString());
                // Errors raised before the Drive phase end here after logging, leaving args with
                // whatever was assigned so far.
                if (!downloadedFromGoogle) {
                    return;
                }

                ((DashboardExcelDataSourceBeforeFillEventArgs)args).FileName = null;
                // Drive failures clear FileName, are logged as job errors through grava_log_job
                // and are rethrown.
                grava_log_job("erro google drive no envio do dashboard", ((DashboardExcelDataSourceBeforeFillEventArgs)args).DataSourceName, e.Message, 0);
                throw;
            }
        }

        /// <summary>
        /// Downloads the Drive file as a stream with the current token and retries exactly once
        /// with a token from a second GetAccessToken call, passed true, when the failure message
        /// looks like an authorization error; any other error, or a second failure, propagates to
        /// the caller.
        /// </summary>
        private Stream BaixarPlanilhaGoogle(
            string empresa,
            ClientAuthenticationInfo clientInfo,
            string accessToken,
            string fileId,
            string clientId,
            string clientSecret,
            string redirectUri) {
            try {
                using (var service = new GoogleSheetsService(clientInfo, accessToken)) {
                    return service.GetFileStream(fileId);
                }
            }
            catch (Exception e) {
                // Rejection is detected from the message text only: "401", or "Unauthorized" or
                // "invalid credentials" in any casing.
                var tokenRejeitado = e.Message.Contains("401")
                                     || e.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0
                                     || e.Message.IndexOf("invalid credentials", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!tokenRejeitado) {
                    throw;
                }

                GoogleTokenService.Log("retry_download_job", empresa, "token recusado no download: " + e.Message);
                var freshToken = GoogleTokenService.GetAccessToken(empresa, clientId, clientSecret, redirectUri, true);

                using (var service = new GoogleSheetsService(clientInfo, freshToken)) {
                    return service.GetFileStream(fileId);
                }
            }
        }



        /// <summary>
        /// Renders iamessage into an A4 PDF, expands the ';'-separated whatsapp list into distinct
        /// destinations through TelegramDelivery.Recipients, and sends the message with the PDF to
        /// each one. Telegram addresses go through TelegramDelivery; every other entry is treated
        /// as a phone number for the company's WhatsApp integration, where only the "ZAPI" type
        /// sends. The first failed destination returns ok = false and stops the rest; an exception
        /// reaching the outer catch is discarded and the method still returns ok = true.
        /// </summary>
        private async Task<ActionResult> SendMessage(string condition, string whatsapp, string message, string company,
            string moduleAux, string dashboardId, string componentId, string metaopcoes,
            List<string> filesPath, string sessao,string tokenfree,string gempresa, string iamessage) {
            try
            {
                // PDF da comparação IA
                using var pdfStream = new MemoryStream();

                // iText writes the PDF into pdfStream; Close must run before ToArray so the
                // document is finished and the bytes form a complete PDF.
                var writer = new PdfWriter(pdfStream);
                var pdf = new PdfDocument(writer);
                pdf.SetDefaultPageSize(PageSize.A4);

                HtmlConverter.ConvertToPdf(
                    WrapHtml(iamessage),
                    pdf,
                    new ConverterProperties());

                pdf.Close();

                var pdfBytes = pdfStream.ToArray();
                var base64Pdf = Convert.ToBase64String(pdfBytes);

                var telegram = new TelleNo.Services.TelegramDelivery(this);
                var whatsappTargets = new List<string>();
                // Each ';' entry can resolve to several destinations, and Distinct drops repeats,
                // so "k1;k1" sends once per resolved destination.
                foreach (var item in whatsapp
                             .Split(';', StringSplitOptions.RemoveEmptyEntries)
                             .SelectMany(n => telegram.Recipients(gempresa, n))
                             .Distinct())
                {
                    whatsappTargets.Add(item);
                }
                
                foreach (var whatsapp1 in whatsappTargets)
                {
                    whatsapp = whatsapp1;
                    // TryAddress decides the channel; a Telegram destination gets the message with
                    // the PDF and, on error, the method returns at once, skipping later
                    // destinations.
                    if (TelleNo.Services.TelegramStore.TryAddress(whatsapp, out _, out _))
                    {
                        var erroTelegram = await telegram.Send(whatsapp, message, gempresa, base64Pdf, null);
                        if (string.IsNullOrEmpty(erroTelegram))
                            continue;
                        return Json(new { ok = false, message = erroTelegram });
                    }

                    // Parentheses, dashes and spaces are removed so a formatted number becomes
                    // digits only, for example "(12) 3456-7890" becomes "1234567890".
                    whatsapp = whatsapp
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace("-", "")
                        .Replace(" ", "");
                    var tipointegracao = "";
                    var zapiUrl = "";
                    var zapiClientToken = "";
                    var zapiInstanceId = "";
                    var zapiInstanceToken = "";
            
                    // Z-API settings are reread from the global config.ini for every destination,
                    // then the company row overrides all four when its zapiUrl is non-empty.
                    zapiUrl = snull(cread($@"{mpathr()}\config.ini", "zapiUrl", "", 0), "");
                    zapiClientToken = snull(cread($@"{mpathr()}\config.ini", "zapiClientToken", "", 0), "");
                    zapiInstanceId = snull(cread($@"{mpathr()}\config.ini", "zapiInstanceId", "", 0), "");
                    zapiInstanceToken = snull(cread($@"{mpathr()}\config.ini", "zapiInstanceToken", "", 0), "");

                    try
                    {
                        // The integration type comes from the company row, falling back to
                        // ddltipoIntegracaoWhatsApp in config.ini; if the row is missing,
                        // tipointegracao stays empty and the destination is only logged as an
                        // unknown integration type.
                        var empresaDt = ExecutaSQLDataTable(
                            "SELECT tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken FROM empresas WHERE empresa = '" + gempresa?.Replace("'", "''") + "'",
                            fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                        if (empresaDt != null && empresaDt.Rows.Count > 0)
                        {
                            tipointegracao = snull(empresaDt.Rows[0]["tipoIntegracaoWhatsApp"], "");
                            if (string.IsNullOrEmpty(tipointegracao))
                            {
                                // fallback para config.ini
                                tipointegracao = cread($@"{mpathr()}\config.ini", "ddltipoIntegracaoWhatsApp", "", 0);
                            }

                            if (string.IsNullOrEmpty(tipointegracao))
                            {
                                tipointegracao = "";
                            }



                            var zapiUrlEmp = snull(empresaDt.Rows[0]["zapiUrl"], "");
                            if (!string.IsNullOrEmpty(zapiUrlEmp))
                            {
                                zapiUrl = zapiUrlEmp;
                                zapiInstanceId = snull(empresaDt.Rows[0]["zapiInstanceId"], "");
                                zapiInstanceToken = snull(empresaDt.Rows[0]["zapiInstanceToken"], "");
                                zapiClientToken = snull(empresaDt.Rows[0]["zapiClientToken"], "");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        grava_log("Erro ao obter configuração WhatsApp da empresa", company, ex.Message, 0);
                    }



                    if (tipointegracao == "ZAPI")
                    {
                        // All four Z-API settings are required; one missing value stops the whole
                        // method with ok = false rather than skipping just this destination.
                        if (string.IsNullOrEmpty(zapiUrl) || string.IsNullOrEmpty(zapiInstanceId) ||
                            string.IsNullOrEmpty(zapiInstanceToken) || string.IsNullOrEmpty(zapiClientToken))
                        {
                            grava_log("Erro Z-API - NotifMetas", "Configuração incompleta", "Empresa: " + company, 0);
                            return Json(new { ok = false, message = "Configuração Z-API incompleta para a empresa" });
                        }

                        if (!string.IsNullOrEmpty(whatsapp))
                        {
                            try
                            {
                                var codigoPais = "";
                                // Numbers of 11 digits or fewer are taken as lacking a country
                                // code and get "55" in front; a 10-digit number becomes 12 digits,
                                // while a 13-digit number is sent unchanged.
                                if (whatsapp.Length <= 11)
                                {
                                    codigoPais = "55";
                                }

                                var telefone = codigoPais + whatsapp;
                                var endpoint = $"{zapiUrl}/instances/{zapiInstanceId}/token/{zapiInstanceToken}/send-text";
                                var payload = new Dictionary<string, object>
                                {
                                    { "phone", telefone },
                                    { "message", message }
                                };

                                // With PDF bytes present the request switches to the send-document
                                // endpoint, carrying the PDF as a data URI named analise.pdf
                                // alongside the text.
                                if (!string.IsNullOrWhiteSpace(base64Pdf)) {
                                    payload["document"] = $"data:application/pdf;base64,{base64Pdf}";
                                    payload["fileName"] = $"analise.pdf";
                                    endpoint = $"{zapiUrl}/instances/{zapiInstanceId}/token/{zapiInstanceToken}/send-document";
                                }
                                // A new HttpClient with a one-minute timeout is created for each
                                // destination; the Client-Token header carries zapiClientToken and
                                // the body is the payload serialized as JSON.
                                using var httpClient = new HttpClient();
                                httpClient.Timeout = TimeSpan.FromMinutes(1);
                                var json = System.Text.Json.JsonSerializer.Serialize(payload);

                                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                                request.Headers.Add("Client-Token", zapiClientToken);
                                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                                using var response = await httpClient.SendAsync(request);
                                var responseContent = await response.Content.ReadAsStringAsync();

                                // A non-success status returns the status code and response body
                                // in the JSON result and stops the loop.
                                if (!response.IsSuccessStatusCode)
                                {
                                    grava_log("Erro Z-API - NotifMetas", $"Status: {response.StatusCode}",
                                        responseContent, 0);
                                    return Json(new
                                    {
                                        ok = false,
                                        message = "Erro ao enviar mensagem via Z-API",
                                        statusCode = (int)response.StatusCode,
                                        details = responseContent
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                grava_log("Exceção Z-API - NotifMetas", ex.Message, ex.StackTrace ?? "", 0);
                                return Json(new { ok = false, message = "Erro ao enviar via Z-API: " + ex.Message });
                            }
                        }
                    }
                    else
                    {
                        grava_log("Tipo de integração WhatsApp desconhecido", tipointegracao,
                            "Empresa: " + company, 0);
                    }
                }
            }
            catch
            {
            }

            // Reached after every destination succeeded, when the list had no entries, or after an
            // exception was discarded by the outer catch.
            return Json(new { ok = true });
        }

        /// <summary>
        /// Wraps a fragment in a minimal UTF-8 HTML page with small Arial text and wrapping pre
        /// blocks for the PDF converter; braces are doubled because the string is interpolated,
        /// body is inserted without encoding so its markup renders as HTML, and a null body leaves
        /// the page empty.
        /// </summary>
        private string WrapHtml(string body)
        {
            return $@"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
    body {{
        font-family: Arial, Helvetica, sans-serif;
        font-size: 11px;
    }}
    pre {{
        white-space: pre-wrap;
        word-wrap: break-word;
    }}
</style>
</head>
<body>
{body}
</body>
</html>";
        }
        /// <summary>
        /// Redirects connections whose name contains "extract_" to a local .dat extract file. For
        /// DataSourceName "vendas_offline" and a context dashboardId "d7" the path ends in
        /// dados_offline/vendasd7.dat under the module folder from Session("modulo"). Other
        /// connections are left as configured, and any error is ignored.
        /// </summary>
        public void dash_config(object sender, DevExpress.DashboardCommon.DashboardConfigureDataConnectionEventArgs e) {
            var ed = new BaseController();
            try {
                if (e.ConnectionName != null) {
                    if (e.ConnectionName.Contains("extract_")) {
                        var conn2 =
                            new DevExpress.DashboardCommon.ExtractDataSourceConnectionParameters(
                                ed.mpath("") + "/intranet/" + ed.Session("modulo") + "/dados_offline/" +
                                e.DataSourceName.Replace("_offline", "") + ContextManager.GetValue("dashboardId") +
                                ".dat");
                        e.ConnectionParameters = conn2;
                        ed.grava_log("extract", "");
                    }
                }
            }
            catch {
            }
        }


        // ---------- Helpers de parsing/nullables ----------
        private decimal ParseDecimal(object value) {
            // Converts a cell to decimal: K becomes three zeros and M six, then commas become
            // dots, so "2K" is 2000, "1M" is 1000000 and "3,5" is 3.5. Null, and anything that
            // still fails to parse, returns 0.
            if (value == null) return 0;
            var s = value.ToString()
                .Replace("K", "000")
                .Replace("M", "000000")
                .Replace(",", ".")
                .Trim();

            // InvariantCulture with NumberStyles.Any keeps the dot as the decimal separator
            // whatever the server culture is.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
                ? d
                : 0;
        }
        /// <summary>
        /// Rasterizes only the first page of a PDF into a PNG stream positioned at 0; the caller
        /// owns and disposes the returned stream.
        /// </summary>
        public static MemoryStream PdfToPng_Windows(
            MemoryStream pdfStream,
            System.Drawing.Size exportSize,
            int dpi = 300) {
            pdfStream.Position = 0;

            // DPI usado no cálculo das dimensões da página do Docnet
            int baseDpi = (int)(exportSize.Width * dpi / 96f);  // baseWidth
            // Both sizes scale the export size from 96 dpi to dpi: 1920 by 1080 at 144 dpi gives
            // 2880 and 1620.
            int baseDpi2 = (int)(exportSize.Height * dpi / 96f);// baseHeight

            // isPortrait is true when the scaled width exceeds the height, as with 2880 by 1620;
            // the dimensions are then swapped to 1620 by 2880 for Docnet and the resulting image
            // is rotated 90 degrees.
            bool isPortrait = baseDpi > baseDpi2;

            int docnetWidth = isPortrait ? baseDpi2 : baseDpi;
            int docnetHeight = isPortrait ? baseDpi : baseDpi2;

            using var docReader = DocLib.Instance.GetDocReader(pdfStream.ToArray(),
                new PageDimensions(docnetWidth, docnetHeight));
            using var pageReader = docReader.GetPageReader(0);

            int width = pageReader.GetPageWidth();
            int height = pageReader.GetPageHeight();
            var rawBytes = pageReader.GetImage();
            // Docnet returns raw BGRA bytes, four per pixel, which are reinterpreted without
            // copying as Bgra32 pixels of the reported page size.
            var imgPixels = MemoryMarshal.Cast<byte, Bgra32>(rawBytes.AsSpan());
            using var img = Image.LoadPixelData<Bgra32>(imgPixels, width, height);
            if (isPortrait) {
                img.Mutate(x => x.Rotate(90));
            }

            var msOut = new MemoryStream();
            img.Save(msOut, new PngEncoder { CompressionLevel = PngCompressionLevel.Level3 });
            msOut.Position = 0;
            return msOut;
        }



        /// <summary>
        /// Unlike Information.IsNumeric, this accepts anything double.TryParse reads in the current
        /// culture and also the words true and false, so "True" counts as numeric; null returns
        /// false.
        /// </summary>
        internal static bool IsNumeric(object expression) {
            if (expression == null)
                return false;

            if (double.TryParse(expression.ToString(), out _))
                return true;

            return bool.TryParse(expression.ToString(), out _);
        }

        // --- Helpers ---
        private object Replace(string v1, string v2, string v3) {
            return v1.Replace(v2, v3);
        }

        private string LCase(string v) {
            return v.ToLower();
        }

        /// <summary>
        /// Delegates to string.Trim; a null argument throws NullReferenceException.
        /// </summary>
        private string Trim(string v) {
            return v.Trim();
        }

        private void SaveFile(MemoryStream stream, string path) {
            // File.Create replaces an existing file at path, and MemoryStream.WriteTo copies the
            // stream's entire buffer from the start regardless of its Position.
            using (System.IO.FileStream fileStream = System.IO.File.Create(path)) {
                stream.WriteTo(fileStream);
            }
        }

        /// <summary>
        /// Sends one SMTP message to every recipient value with each existing file in filePath
        /// attached and, for every file with a .png beside it, an HTML alternate view showing body1
        /// and that image inline. When iamessage is not empty it is also rendered to analise.pdf
        /// and attached. If login, password, server or port is empty in config.ini, the method
        /// returns without sending or logging; errors while composing or sending are logged and
        /// rethrown.
        /// </summary>
        void EnviarDashboardUsuario(
            List<ItemsDictionary> usuarios,
            List<string> filePath,
            string subject1,
            string body1,
            string empresa,
            string modulo,
            int naltura,
            string modoClassicoExportacaoPdf,
            string iamessage=""
            ) {
            // Carregar configurações SMTP
            var username = cread($@"{mpathr()}/config.ini", "elogin", "", 0).Trim();
            // Password and server pass through decifrar before use, while login and port are read
            // as plain values.
            var senha = decifrar(cread($@"{mpathr()}/config.ini", "esenha", "", 0).Trim()).Trim();
            var servir = decifrar(cread($@"{mpathr()}/config.ini", "eservidor", "", 0)).Trim();
            var portar = cread($@"{mpathr()}/config.ini", "eporta", "", 0).Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(senha) ||
                string.IsNullOrEmpty(servir) || string.IsNullOrEmpty(portar)) {
                return;
            }

            try {
                var from1 = username;
                var to1 = new MailAddressCollection();
                var subject = subject1;
                var body = body1;

                // Criar mensagem
                var mail = new MailMessage {
                    From = new MailAddress(from1),
                    Body = "",
                    Subject = subject,
                    IsBodyHtml = true,
                    Priority = MailPriority.Normal
                };

                grava_log("EnviarDashboard: Usuarios - Quantidade: ", usuarios.Count.ToString(), "", 0);

                // Adicionar destinatários
                foreach (var item in usuarios) {
                    grava_log("EnviarDashboard: Usuarios - ", item.value, item.value, 1);
                    // Each value is added as written; MailAddressCollection.Add also accepts a
                    // comma-separated list, so one value can hold several addresses, and a
                    // malformed value throws FormatException into the catch below.
                    if (item.value != null && !string.IsNullOrEmpty(item.value)) {
                        mail.To.Add(item.value);
                    }
                }


                string dirOld = mpathr() + "/App_Data/Export/";

                // Anexar arquivos
                foreach (var file in filePath) {
                    // The layout embeds body1 unencoded above the image referenced as
                    // cid:companylogo; the message's own Body stays empty, so body1 appears only
                    // through these views.
                    string attachimgHTML = $@"
<table width='100%' cellpadding='0' cellspacing='0' border='0'
       style='background-color:#f2f4f7; padding:24px;'>
  <tr>
    <td align='center'>

      <!-- CONTAINER PRINCIPAL -->
      <table width='{960}' cellpadding='0' cellspacing='0' border='0'
             style='background:#ffffff;
                    padding:32px;
                    font-family:Arial, Helvetica, sans-serif;
                    font-size:16px;
                    line-height:1.6;
                    color:#1f2937;'>

        <tr>
          <td>

            <!-- TEXTO PRINCIPAL -->
            <div style='margin-bottom:24px;'>
              {body1}
            </div>

            <!-- IMAGEM (FIXA E CONSISTENTE NO GMAIL) -->
            <table align='center' width='900' cellpadding='0' cellspacing='0' border='0'
                   style='margin:0 auto 24px auto;'>
              <tr>
                <td align='center'>
                  <img src='cid:companylogo'
                       width='900'
                       style='display:block;
                              width:900px;
                              max-width:900px;
                              height:auto;
                              border:0;' />
                </td>
              </tr>
            </table>

            <!-- DIVISOR -->
            <hr style='border:none;
                       border-top:1px solid #e5e7eb;
                       margin:24px 0;' />

            <!-- TEXTO FINAL -->
            <p style='margin:0;'>
              Consulte o anexo.
            </p>

          </td>
        </tr>

      </table>

    </td>
  </tr>
</table>
";
                    // For a PDF path the view uses its .png twin; for a PNG path Replace leaves it
                    // unchanged and the file itself is embedded. Each qualifying file adds another
                    // view with the same content id "companylogo".
                    if (System.IO.File.Exists(file.Replace(@".pdf", @".png"))) {
                        AlternateView htmlView = AlternateView.CreateAlternateViewFromString(attachimgHTML, null,
                            "text/html");
                        LinkedResource imageResource =
                            new LinkedResource(file.Replace(@".pdf", @".png"), "image/png");
                        imageResource.ContentId = "companylogo";
                        imageResource.TransferEncoding = TransferEncoding.Base64;
                        htmlView.LinkedResources.Add(imageResource);
                        mail.AlternateViews.Add(htmlView);
                    }

                    grava_log("files enviando...", file, "", 1);
                    bool fileUploaded = false;

                    if (System.IO.File.Exists(file)) {
                        // Attaching waits five seconds before each attempt and retries until
                        // Attachment opens the file, then waits five more, so each existing file
                        // adds at least ten seconds and a file that can never be opened keeps the
                        // loop running. Missing files are skipped.
                        while (!fileUploaded) {
                            try {
                                System.Threading.Thread.Sleep(5000);
                                var anexo = new System.Net.Mail.Attachment(@file);
                                mail.Attachments.Add(anexo);
                                fileUploaded = true;
                            }
                            catch {
                            }
                        }

                        System.Threading.Thread.Sleep(5000);
                    }
                }

                // The AI text goes through the same WrapHtml and iText steps as SendMessage and is
                // attached from a fresh MemoryStream over the PDF bytes, because pdfStream is
                // disposed when this block ends; a null iamessage also passes this check.
                if (iamessage != "") {
                    using var pdfStream = new MemoryStream();

                    var writer = new PdfWriter(pdfStream);
                    var pdf = new PdfDocument(writer);
                    pdf.SetDefaultPageSize(PageSize.A4);

                    HtmlConverter.ConvertToPdf(
                        WrapHtml(iamessage),
                        pdf,
                        new ConverterProperties());

                    pdf.Close();

                    var pdfBytes = pdfStream.ToArray();

                    var attachment = new System.Net.Mail.Attachment(
                        new MemoryStream(pdfBytes),
                        "analise.pdf",
                        "application/pdf");
                    mail.Attachments.Add(attachment);
                }
                // Enviar email
                var smtpServer = servir;
                if (!string.IsNullOrEmpty(smtpServer)) {
                    // ServicePointManager.SecurityProtocol is process-wide, so this setting
                    // affects other connections in the process too.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var smtp = new SmtpClient(smtpServer);
                    var basicAuthenticationInfo = new NetworkCredential(username, senha);
                    smtp.UseDefaultCredentials = false;
                    // int.Parse throws on a non-numeric eporta, which lands in the catch and is
                    // rethrown.
                    smtp.Port = int.Parse(portar);
                    smtp.Credentials = basicAuthenticationInfo;
                    var ssl = cread($@"{mpathr()}/config.ini", "ssl", "", 0);
                    // SSL is turned on only when the ssl setting is exactly "true" after trimming;
                    // "True" leaves it off.
                    if (ssl.Trim() == "true") {
                        smtp.EnableSsl = true;
                        grava_log("enviando...", smtpServer, ssl);
                    }

                    // Send is synchronous and blocks the job until the SMTP exchange finishes or
                    // throws.
                    smtp.Send(mail);
                }
            }
            catch (Exception ex) {
                // Log silencioso, mas pode ser útil para debugging
                grava_log("Erro ao enviar email: ", ex.ToString(), "", 1);
                throw;
            }
        }


        /// <summary>
        /// Classifies a component by its id only, case-insensitively: ids containing "customItem"
        /// or "ECharts", such as "ECharts3DChart-2", return true; blank ids and all others return
        /// false.
        /// </summary>
        private bool EhItemEchartsOuCustom(string componentId) {
            if (string.IsNullOrWhiteSpace(componentId))
                return false;

            // Custom Item DevExpress
            if (componentId.Contains("customItem", StringComparison.OrdinalIgnoreCase))
                return true;

            // Seu ECharts2DChart-2, ECharts3DChart-2, etc.
            if (componentId.Contains("ECharts", StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Scans the whole DashboardWeb/{id}.xml text, case-insensitively, for "customItem" or
        /// "ECharts" anywhere in it. A missing file returns false, and a load error is logged and
        /// also returns false, which sends the dashboard down the DevExpress PDF path.
        /// </summary>
        private bool DashboardPossuiEchartsOuCustom(string path, string dashboardId) {
            try {
                string dashboardPath =
                    Path.Combine(path, @"DashboardWeb", dashboardId + ".xml");

                if (!System.IO.File.Exists(dashboardPath))
                    return false;

                var docxml = XDocument.Load(dashboardPath);
                var text = docxml.ToString(SaveOptions.DisableFormatting);

                if (text.IndexOf("customItem", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (text.IndexOf("ECharts", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (text.IndexOf("echarts", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch (Exception ex) {
                grava_log("Erro DashboardPossuiEchartsOuCustom", ex.Message, dashboardId, 1);
            }

            return false;
        }

        private string ObterBaseUrlServidorAtual() {
            // 1) Melhor opção: lê as URLs reais que o Kestrel/servidor está escutando
            try {
                var server = ProgramGlobal.ServiceProvider.GetService<IServer>();
                var addresses = server?.Features
                    .Get<IServerAddressesFeature>()
                    ?.Addresses;

                if (addresses != null && addresses.Count > 0) {
                    // Unix socket addresses are skipped because they cannot be opened as URLs; the
                    // first remaining address is used even when several are listed, so the listing
                    // order decides between http and https.
                    var addr = addresses
                        .FirstOrDefault(x =>
                            !string.IsNullOrWhiteSpace(x) &&
                            !x.Contains("unix:", StringComparison.OrdinalIgnoreCase));

                    if (!string.IsNullOrWhiteSpace(addr)) {
                        addr = addr.TrimEnd('/');

                        // Se o servidor estiver escutando em 0.0.0.0/::/+ ,
                        // isso não é URL legítima para Playwright acessar.
                        addr = addr.Replace("http://0.0.0.0", "http://127.0.0.1");
                        addr = addr.Replace("https://0.0.0.0", "https://127.0.0.1");
                        addr = addr.Replace("http://[::]", "http://127.0.0.1");
                        addr = addr.Replace("https://[::]", "https://127.0.0.1");
                        addr = addr.Replace("http://+", "http://127.0.0.1");
                        addr = addr.Replace("https://+", "https://127.0.0.1");
                        addr = addr.Replace("http://*", "http://127.0.0.1");
                        addr = addr.Replace("https://*", "https://127.0.0.1");

                        return addr;
                    }
                }
            }
            catch (Exception ex) {
                grava_log("Erro ObterBaseUrlServidorAtual IServer", ex.Message);
            }

            // 2) Fallback: lê a variável de ambiente usada pelo ASP.NET Core
            try {
                var urlsEnv = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");

                if (!string.IsNullOrWhiteSpace(urlsEnv)) {
                    // Only the first ';'-separated entry of ASPNETCORE_URLS is considered, after
                    // trimming.
                    var addr = urlsEnv
                        .Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(addr)) {
                        addr = addr.TrimEnd('/');

                        addr = addr.Replace("http://0.0.0.0", "http://127.0.0.1");
                        addr = addr.Replace("https://0.0.0.0", "https://127.0.0.1");
                        addr = addr.Replace("http://[::]", "http://127.0.0.1");
                        addr = addr.Replace("https://[::]", "https://127.0.0.1");
                        addr = addr.Replace("http://+", "http://127.0.0.1");
                        addr = addr.Replace("https://+", "https://127.0.0.1");
                        addr = addr.Replace("http://*", "http://127.0.0.1");
                        addr = addr.Replace("https://*", "https://127.0.0.1");

                        return addr;
                    }
                }
            }
            catch (Exception ex) {
                grava_log("Erro ObterBaseUrlServidorAtual ASPNETCORE_URLS", ex.Message);
            }

            // 3) Falha explícita: não inventar endereço que o servidor pode nem estar usando
            throw new Exception("Não foi possível obter a URL do servidor atual para renderização headless.");
        }

        /// <summary>
        /// Builds the DefaultWeb page URL with every value escaped, in the form
        /// {base}/DefaultWeb?dashboardId=d1&amp;empresa=e1&amp;modulo=m1&amp;projeto=m1&amp;componentId=&amp;login=&amp;ctx={ctx}&amp;render=1&amp;modo=cliente;
        /// projeto is sent both as modulo and as projeto.
        /// </summary>
        private string MontarUrlRenderDashboard(
            string dashboardCurrentId,
            string empresa,
            string projeto,
            string componentId,
            string login,
            string ctx) {
            // A missing server address throws from ObterBaseUrlServidorAtual and is not caught
            // here.
            var baseUrl = ObterBaseUrlServidorAtual();
            baseUrl = baseUrl.TrimEnd('/');

            // IMPORTANTÍSSIMO:
            // precisa gerar a mesma DefaultWebController real (MVC), não a Minimal API headless
            var url =
                $"{baseUrl}/DefaultWeb" +
                $"?dashboardId={Uri.EscapeDataString(dashboardCurrentId ?? "")}" +
                $"&empresa={Uri.EscapeDataString(empresa ?? "")}" +
                $"&modulo={Uri.EscapeDataString(projeto ?? "")}" +
                $"&projeto={Uri.EscapeDataString(projeto ?? "")}" +
                $"&componentId={Uri.EscapeDataString(componentId ?? "")}" +
                $"&login={Uri.EscapeDataString(login ?? "")}" +
                $"&ctx={Uri.EscapeDataString(ctx ?? "")}" +
                $"&render=1" +
                $"&modo=cliente";

            return url;
        }

        /// <summary>
        /// Returns chromePath from config.ini, or an empty string when it is unset or reading it
        /// throws.
        /// </summary>
        private string ObterChromeExecutablePath() {
            try {
                var path = snull(cread(mpathr() + "/config.ini", "chromePath", "", 0), "");
                if (!string.IsNullOrWhiteSpace(path))
                    return path;
            }
            catch {
                // fallback abaixo
            }

            return "";
        }

        public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain,
            SslPolicyErrors sslPolicyErrors) {
            // Accepts a certificate only when no SSL policy error was reported.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        
        // ---------- Helpers ----------
        private static string obtenhaTituloDashboard(string dash, string path) {
            // Returns the Text attribute of the first Title element anywhere in {path}/{dash}.xml;
            // a file without a Title, or a Title without Text, throws NullReferenceException to
            // the caller.
            XmlDocument docxml = new System.Xml.XmlDocument();
            docxml.Load(path + "/" + dash + ".xml");
            System.Xml.XmlNode currentnode = default(System.Xml.XmlNode);

            XmlNodeList lsts = docxml.DocumentElement.SelectNodes("//Title");
            currentnode = lsts[0]; // se houver mais de uma lista, pegar a certa a partir de 1
            string tituloReal = currentnode.Attributes["Text"].InnerText;
            return tituloReal;
        }

        /// <summary>
        /// Lists dashboards in DashboardWeb in the order given by dashboard_ordem.ini, paired with
        /// their titles. Section DashboardOrdem maps an id to a slot from 0 to 100, and unlisted
        /// ids fill the lowest empty slots: with c=0, a=2 and b unlisted, the slots become c, b, a.
        /// </summary>
        private List<DashboardsOrder> ObtenhaDashboardIdsOrdenado(string path) {
            List<string> listaDash = new List<string>();
            var listaDash1 = new List<DashboardsOrder>();
            string[] files = Directory.GetFiles(path + "/DashboardWeb");
            foreach (string arq in files) {
                FileInfo FI = new FileInfo(arq);
                if (FI.Extension.Contains(".xml")) {
                    listaDash.Add(FI.Name.Substring(0, FI.Name.LastIndexOf(".xml")));
                }
            }

            {
                // The fixed array has 101 slots, so an order above 100 throws
                // IndexOutOfRangeException, and two ids with the same order leave only the one
                // processed last.
                string[] arrayDash = new string[101];
                ArrayList listaDashNaoOrdenados = new ArrayList();
                var index = 0;
                foreach (string dash in listaDash.ToList()) {
                    var sord = Trim(rread1(path + "/dashboard_ordem.ini", "DashboardOrdem",
                        String.Format("{0}", dash), ""));
                    if (!String.IsNullOrEmpty(sord)) {
                        arrayDash[Conversions.ToInteger(sord)] = dash; // Arrumando desordem de arquivos, mesmo que "vazios"
                    }
                    else {
                        listaDashNaoOrdenados.Add(dash);
                    }
                }

                // Each unordered id scans from slot 0 for the first empty slot; if all 101 are
                // taken it is not placed.
                index = 0;
                foreach (var dash in listaDashNaoOrdenados) {
                    index = 0;
                    foreach (var dash1 in arrayDash.ToList()) {
                        if (String.IsNullOrEmpty(dash1)) {
                            arrayDash[index] = Convert.ToString(dash);
                            break;
                        }

                        index++;
                    }
                }

                var listaDashOrdenados = new List<string>();
                listaDashOrdenados.AddRange(arrayDash);
                // Empty slots are removed before titles are read, so the numbers in the ini set
                // only relative order.
                listaDashOrdenados.RemoveAll(x => String.IsNullOrEmpty(x) || String.IsNullOrEmpty(x));

                foreach (var dash in listaDashOrdenados) {
                    var a = new DashboardsOrder();
                    a.Id = dash;
                    a.Name = obtenhaTituloDashboard(dash, path + "/DashboardWeb");
                    listaDash1.Add(a);
                }
            }

            return listaDash1;
        }

        /// <summary>
        /// Returns the name without .xml of the ordem-th XML file in path, counting from 1 in the
        /// order Directory.GetFiles returns; null when path is missing, holds no XML files, or
        /// ordem exceeds the count, and ordem 0 or below makes the index negative and throws.
        /// </summary>
        public string ObtenhaDashboardIdPelaOrdem(string path, int ordem) {
            if (Directory.Exists(path)) {
                string[] files = Directory.GetFiles(path);
                ArrayList listaDash = new ArrayList();
                foreach (string arq in files) {
                    FileInfo FI = new FileInfo(arq);
                    if (FI.Extension.Contains(".xml")) {
                        listaDash.Add(FI.Name.Substring(0, FI.Name.LastIndexOf(".xml")));
                    }
                }

                if (listaDash.Count > 0 && !String.IsNullOrEmpty(ordem.ToString()) && ordem <= listaDash.Count) {
                    var nomeReal = Convert.ToString(listaDash[ordem - 1]);
                    return nomeReal;
                }
            }

            return null;
        }

        public string pathformatWithSession(string path, string dashboard) {
            string filename;
            // For path "p" and dashboard "d1.xml" the result is p/formatacoes\d1; every ".xml" in
            // the name is removed.
            filename = path + "/formatacoes\\" + dashboard.Replace(".xml","");
            filename = filename.Replace(@"/", @"/");
            return filename;
        }

        /// <summary>
        /// Inserts one lock row from the six '_'-separated parts of lockKey, with Condition set to
        /// an empty string and StartedAt set by SQLite. A primary key clash means another run
        /// already holds this schedule's minute slot and returns false; any other SQLite error, or
        /// a key with fewer than six parts, propagates to the caller.
        /// </summary>
        public static bool TryAcquireLock(SQLiteConnection conn, string lockKey) {
            var parts = lockKey.Split('_');
            try {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
            INSERT INTO JobExecutionLock 
                (Company, Modulo, DashboardId, ComponentId, Whatsapp, Condition, SlotMinuto, StartedAt)
            VALUES 
                (@company, @modulo, @dashId, @compId, @whats, @cond, @slot, datetime('now'))";

                cmd.Parameters.AddWithValue("@company", parts[0]);
                cmd.Parameters.AddWithValue("@modulo", parts[1]);
                cmd.Parameters.AddWithValue("@dashId", parts[2]);
                cmd.Parameters.AddWithValue("@compId", parts[3]);
                cmd.Parameters.AddWithValue("@whats", parts[4]);
                cmd.Parameters.AddWithValue("@cond", "");
                cmd.Parameters.AddWithValue("@slot", parts[5]);

                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Constraint) {
                return false;
            }
        }


        #endregion
    }
}
