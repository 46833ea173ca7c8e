/*
 * Integration tests drive the running program over HTTP and check its dashboard, V8 screen,
 * report, export and scheduling routes. Each request goes through a client whose server-side
 * context holds a login, company, module and admin flag. Most tests start from Project, which
 * writes a dashboard XML, a SQLite sales table and a connection row under a new module name, so
 * tests share one company without sharing files. Json asserts status 200 before parsing, and
 * JsonByName.P reads properties ignoring case. The last tests call helper types directly with
 * in-memory or temporary inputs.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using BIWebIA;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Mvc.Testing;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// The xUnit collection fixture gives every test in the "app" collection one shared AppFactory, and
/// tests in one collection do not run in parallel, so the shared Conexoes.db rows and work folders
/// are not written at the same time.
/// </summary>
[Collection("app")]
public class DashboardTests(AppFactory app)
{
    /// <summary>
    /// Company folder under the work directory shared by all tests here; each test gets its own
    /// module inside it.
    /// </summary>
    const string Empresa = "empdash";

    // A DevExpress dashboard: one SQL source on the connection "vendasdb", a grid (region x sum of
    // value), a card, a calculated field and a layout tree of two columns (weights 2:1).
    const string DashboardXml = """
        <Dashboard>
          <Title Text="Vendas V8" />
          <DataSources>
            <SqlDataSource Name="Fonte" ComponentName="ds1">
              <Connection Name="vendasdb" FromAppConfig="true" />
              <Query Type="CustomSqlQuery" Name="Q"><Sql>select regiao, valor from vendas</Sql></Query>
              <CalculatedFields><CalculatedField Name="dobro" Expression="[valor] * 2" DataMember="Q" /></CalculatedFields>
            </SqlDataSource>
          </DataSources>
          <Items>
            <Grid ComponentName="grid1" Name="Por região" DataSource="ds1" DataMember="Q">
              <DataItems>
                <Dimension DataMember="regiao" DefaultId="DataItem0" />
                <Measure DataMember="valor" SummaryType="Sum" DefaultId="DataItem1" />
              </DataItems>
              <GridColumns>
                <GridDimensionColumn><Dimension DefaultId="DataItem0" /></GridDimensionColumn>
                <GridMeasureColumn><Measure DefaultId="DataItem1" /></GridMeasureColumn>
              </GridColumns>
            </Grid>
            <Card ComponentName="card1" Name="Total" DataSource="ds1" DataMember="Q">
              <DataItems><Measure DataMember="dobro" SummaryType="Sum" DefaultId="DataItem0" /></DataItems>
              <Card><ActualValue DefaultId="DataItem0" /></Card>
            </Card>
          </Items>
          <LayoutTree>
            <LayoutGroup>
              <LayoutItem DashboardItem="grid1" Weight="2" />
              <LayoutItem DashboardItem="card1" Weight="1" />
            </LayoutGroup>
          </LayoutTree>
        </Dashboard>
        """;

    /// <summary>A browser holding a context of the started program with the values given.</summary>
    private HttpClient Session(params (string Key, string Value)[] values) =>
        TestSupport.Session(app, app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false }), values);

    /// <summary>A project with the dashboard, a SQLite database of sales and its connection in the shipped Conexoes.db.</summary>
    private string Project()
    {
        // Reading Services makes the factory build and start the program before any file below is
        // written.
        _ = app.Services;
        // Six hex characters of a new GUID give each call its own project folder, for example
        // "mod3fa9c1".
        string modulo = "mod" + Guid.NewGuid().ToString("N")[..6];
        string folder = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo, "DashboardWeb");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "painel.xml"), DashboardXml);

        // The sales database sits in the company folder; the rows give Norte 10 + 20 = 30 and Sul
        // 5, which the V8 slice test checks.
        string data = Path.Combine(AppFactory.WorkDir, Empresa, modulo + ".db");
        Exec(data, "create table vendas (regiao text, valor real); insert into vendas values ('Norte', 10), ('Norte', 20), ('Sul', 5)");
        // The delete first leaves exactly one "vendasdb" row, pointing at the newest database,
        // even though every test calls Project again. The database path goes through
        // BaseController.Cifra before it is stored in servidor.
        Exec("Conexoes.db",
            "delete from conexoes where nome='vendasdb';" +
            "insert into conexoes (nome, empresa, usuario, tipo, servidor) values ('vendasdb', '" + Empresa + "', '', 'sqlite', '" + new BaseController().Cifra(data, "") + "')");
        return modulo;
    }

    /// <summary>The answer as JSON; Ok() answers in PascalCase and the V8 JsonResults in camelCase, so names are read without case.</summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // Asserting the status first makes a failed call report its status instead of a JSON parse
        // error on an error page.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Dashboard_routes_list_open_save_and_data_sources_of_the_user()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));
        // The list route names dashboards by file name without ".xml", so painel.xml shows up as
        // "painel".
        Assert.Contains("\"painel\"", await client.GetStringAsync("/DefaultDashboard/dashboards"));
        var dashboard = XDocument.Parse(await client.GetStringAsync("/DefaultDashboard/dashboards/painel"));
        Assert.Equal("Vendas V8", (string)dashboard.Root.Element("Title").Attribute("Text"));

        dashboard.Root.Element("Title").SetAttributeValue("Text", "Vendas revistas");
        // Backups of other dashboards go in the BackupGeral mirror of the project folder; the six
        // files check that saving painel leaves them all in place.
        string backups = Path.Combine(AppFactory.WorkDir, "BackupGeral", Empresa, modulo, "DashboardWeb");
        Directory.CreateDirectory(backups);
        for (int i = 0; i < 6; i++) File.WriteAllText(Path.Combine(backups, "outro___" + i), "");
        // The POST body is the edited XML, and the GET after it must return the new title.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/DefaultDashboard/dashboards/painel", new StringContent(dashboard.ToString()))).StatusCode);
        Assert.Contains("Vendas revistas", await client.GetStringAsync("/DefaultDashboard/dashboards/painel"));
        Assert.Equal(6, Directory.GetFiles(backups, "outro___*").Length);

        string source = "<SqlDataSource Name=\"Clientes\" ComponentName=\"ds2\"><Connection Name=\"vendasdb\" /><Query Type=\"CustomSqlQuery\" Name=\"C\"><Sql>select regiao from vendas</Sql></Query></SqlDataSource>";
        // Adding a data source appends it to the dashboard, so the list afterwards holds the
        // original ds1 followed by ds2, in that order.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/DefaultDashboard/data-sources?dashboardId=painel", new StringContent(source))).StatusCode);
        var sources = await Json(await client.GetAsync("/DefaultDashboard/data-sources?dashboardId=painel"));
        Assert.Equal(["ds1", "ds2"], sources.EnumerateArray().Select(d => d.P("id").GetString()));
        Assert.Contains("select regiao from vendas", await client.GetStringAsync("/DefaultDashboard/data-sources/ds2?dashboardId=painel"));

        // A context whose login is gone, as after the session expired, is sent out instead of served.
        var expirada = await Session(("lempresa", Empresa), ("modulo", modulo)).GetAsync("/DefaultDashboard/dashboards");
        // The redirect goes to the module exit page, not to a login challenge.
        Assert.Equal(HttpStatusCode.Redirect, expirada.StatusCode);
        Assert.Contains("modulos_sair", expirada.Headers.Location.ToString());
    }

    // A number format saved on the dashboard settings screen (FieldFormats) is applied to the
    // company's measures of that field in the General format when the storage loads the dashboard;
    // the info text of a first save is written to the dashboard's memo.
    [Fact]
    public async Task Saved_number_format_is_applied_to_the_measure_when_the_dashboard_loads()
    {
        string modulo = Project();
        // The number format only applies to measures in the General format, so the valor measure
        // gets an explicit General NumericFormat in place of its self-closing tag.
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo, "DashboardWeb", "painel.xml"),
            DashboardXml.Replace("DefaultId=\"DataItem1\" />", "DefaultId=\"DataItem1\"><NumericFormat FormatType=\"General\" /></Measure>"));
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));
        // The settings are one string of fields joined by "$$": the company folder, the dashboard
        // name and the info text sit at fixed positions, and the 40 trailing separators fill the
        // rest of the fields with empty values.
        string dados = Path.Combine(AppFactory.WorkDir, Empresa) + "$$painel$$$$$$$$$$$$Resumo do painel" + string.Concat(Enumerable.Repeat("$$", 40));
        // One format for the field valor: currency, in thousands, with one decimal place.
        var formatacoes = new[] { new { campo = "valor", tipo = "Currency", unit = "Thousands", precisao = 1 } };
        Assert.True((await Json(await client.PostAsJsonAsync("/DefaultWeb/SalvaConfiguracoesDashboard", new { dados, formatacoes }))).P("success").GetBoolean());
        // The memo is named after the dashboard, painel_infodash.memo, in the project folder
        // rather than in DashboardWeb.
        Assert.Contains("Resumo do painel", File.ReadAllText(Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo, "painel_infodash.memo")));

        var painel = XDocument.Parse(await client.GetStringAsync("/DefaultDashboard/dashboards/painel"));
        var formato = painel.Descendants("Measure").Single(m => (string)m.Attribute("DataMember") == "valor").Element("NumericFormat");
        // Currency, Thousands and 1 come back as the FormatType, Unit and Precision attributes of
        // that measure's NumericFormat.
        Assert.Equal(["Currency", "Thousands", "1"], new[] { "FormatType", "Unit", "Precision" }.Select(a => (string)formato.Attribute(a)));
    }

    [Fact]
    public async Task DefaultDashboard_exports_an_item_reads_the_saved_state_and_the_project_palette()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));

        // An empty JSON filter state exports the grid unfiltered; the answer holds a status flag
        // and the URL of a zip.
        var export = await Json(await client.PostAsJsonAsync("/DefaultDashboard/Exportar_excel", new { DashboardID = "painel", ComponenteName = "grid1", filterStates = "{}" }));
        Assert.True(export.P("status").GetBoolean());
        string url = export.P("url").GetString();
        Assert.EndsWith(".zip", url);
        var zip = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, zip.StatusCode);
        // The zip must hold exactly one entry, an .xlsx.
        using (var archive = new ZipArchive(await zip.Content.ReadAsStreamAsync()))
            Assert.EndsWith(".xlsx", archive.Entries.Single().Name);
        // Only the export folder is served.
        string painel = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo, "DashboardWeb", "painel.xml");
        // The file name is a full path to the dashboard XML, and the download route answers 404
        // because the file is outside the export folder.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/DefaultDashboard/DownloadExcel?fileName=" + Uri.EscapeDataString(painel))).StatusCode);
        // Without a DashboardID the export reports a false status instead of failing the request.
        var lost = await Json(await client.PostAsJsonAsync("/DefaultDashboard/Exportar_excel", new { ComponenteName = "grid1" }));
        Assert.False(lost.P("status").GetBoolean());

        // The PDF of the first dashboard is written to a folder of the company, and to none outside it.
        string pasta = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo);
        // A folder beside the work directory, outside every company, is the target the PDF must
        // not reach.
        string fora = Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "..", Name("fora"))).FullName;
        // DashboardInfo is pipe-separated; counting from one, field 7 is the company, field 8 the
        // module, field 11 the folder whose dashboards are listed and field 12 where the PDF is
        // written.
        string Info(string empresa, string lista, string destino) => $"x|null|||||{empresa}|{modulo}|ana|sim|{lista}|{destino}|pdf";
        // An empty answer means the PDF was written; any error text makes the answer non-empty.
        Assert.Equal("", await (await client.PostAsJsonAsync("/DefaultDashboard/sendpdf", new { DashboardInfo = Info(Empresa, Path.Combine(pasta, "DashboardWeb"), pasta) })).Content.ReadAsStringAsync());
        Assert.True(File.Exists(Path.Combine(pasta, "painel.pdf")));
        // The same request with the outside folder as destination must answer with an error.
        Assert.NotEqual("", await (await client.PostAsJsonAsync("/DefaultDashboard/sendpdf", new { DashboardInfo = Info(Empresa, Path.Combine(pasta, "DashboardWeb"), fora) })).Content.ReadAsStringAsync());
        // A company of ".." also resolves outside the work directory and is refused.
        Assert.NotEqual("", await (await client.PostAsJsonAsync("/DefaultDashboard/sendpdf", new { DashboardInfo = Info("..", Path.Combine(pasta, "DashboardWeb"), fora) })).Content.ReadAsStringAsync());
        // Neither refused call may leave a file behind in the outside folder.
        Assert.Empty(Directory.GetFiles(fora));
        // Nor is a folder outside the company listed for the dashboard to send.
        File.WriteAllText(Path.Combine(fora, "alheio.xml"), "<Dashboard />");
        // The list folder points outside the company, so the dashboard placed there is not turned
        // into a PDF.
        Assert.NotEqual("", await (await client.PostAsJsonAsync("/DefaultDashboard/sendpdf", new { DashboardInfo = Info(Empresa, fora, pasta) })).Content.ReadAsStringAsync());
        Assert.False(File.Exists(Path.Combine(pasta, "alheio.pdf")));
        // The e-mailed exports stay in the export folder, whatever the dashboard and item names hold.
        string exportadas = Path.Combine(AppFactory.WorkDir, "App_Data");
        // Creating App_Data/DashboardWeb gives a misrouted export somewhere to land, so the
        // emptiness check below means something.
        Directory.CreateDirectory(Path.Combine(exportadas, "DashboardWeb"));
        // With Export/painel_ present, the item name "/../../DashboardWeb/grid1" appended to
        // "painel_" would resolve to App_Data/DashboardWeb/grid1 if the path were used as given.
        Directory.CreateDirectory(Path.Combine(exportadas, "Export", "painel_"));
        // In the e-mail info, field 6 is the dashboard name and the last field lists the items to
        // export.
        string Email(string painel, string itens) => $"x||ana,ana@example.com|Vendas|Segue|{painel}|{Empresa}|{modulo}|||{AppFactory.WorkDir}||||||{itens}";
        await client.PostAsJsonAsync("/DefaultDashboard/enviaemail", new { DashboardInfo = Email("painel", "") });
        // A plain dashboard name yields a painel_*.pdf inside the export folder.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(exportadas, "Export"), "painel_*.pdf"));
        // From the Export folder, "../DashboardWeb/painel" would reach App_Data/DashboardWeb;
        // together with the next call this checks that no export ends up there.
        await client.PostAsJsonAsync("/DefaultDashboard/enviaemail", new { DashboardInfo = Email("../DashboardWeb/painel", "") });
        await client.PostAsJsonAsync("/DefaultDashboard/enviaemail", new { DashboardInfo = Email("painel", "/../../DashboardWeb/grid1") });
        Assert.Empty(Directory.GetFiles(Path.Combine(exportadas, "DashboardWeb")));

        Fresh("temp");
        var data = await Json(await client.PostAsJsonAsync("/DefaultDashboard/geradados", new { dashid = "painel", itemname = "grid1", dashboardState = "{}" }));
        Assert.StartsWith("Dados atualizados em", data.P("message").GetString());
        // Generated data is saved as login_module_dashboard_item.xlsx in the temp folder.
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, "temp", "ana_" + modulo + "_painel_grid1.xlsx")));

        string project = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo);
        // The saved state holds a master filter on grid1 selecting Norte.
        string state = "{\"Items\":{\"grid1\":{\"MasterFilterValues\":[[\"Norte\"]]}}}";
        // The state file keeps one line per user and dashboard, keyed
        // stateDashboard_login_dashboard, with the JSON URL-escaped.
        File.WriteAllText(Path.Combine(project, "stateDashboard.ini"), "stateDashboard_ana_painel=" + Uri.EscapeDataString(state) + "\n");
        string saved = await (await client.PostAsJsonAsync("/DefaultDashboard/ObterFiltrosPreDefinidos", new { path = Path.Combine(AppFactory.WorkDir, Empresa), dashboardIdSelected = "painel", modulo, login = "ana" })).Content.ReadAsStringAsync();
        Assert.Contains("Norte", saved);
        // A parameter state saved without its state leaves the states already saved in place.
        await client.PostAsJsonAsync("/DefaultWeb/SalvaEstadoParametros", new { dashboard = "outro" });
        Assert.Contains("Norte", File.ReadAllText(Path.Combine(project, "stateDashboard.ini")));

        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "TXTs"));
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, Empresa, "TXTs", modulo));
        // The general palette list is name!color entries joined by "|" in config_dashboard.ini
        // under the work directory's TXTs folder.
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, "TXTs", "config_dashboard.ini"), "[]\npaletas_cores=Azul!#0000ff|Verde!#00ff00\n");
        // The project file names the palette Verde, so the answer must be Verde's color, #00ff00,
        // and not the first palette listed.
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, Empresa, "TXTs", modulo, "paleta_do_projeto.ini"), "[]\npaletas_cores=Verde\n");
        var color = await Json(await client.PostAsync("/DefaultDashboard/ObtenhaCorPaletaGeral", null));
        Assert.Equal("#00ff00", color.P("cor").GetString());
    }

    [Fact]
    public async Task EnvioBase64_answers_the_first_dashboard_as_png_for_a_user_of_the_external_database()
    {
        // The credentials travel in the query string, so the client carries no prepared context.
        var client = app.Browser();
        string empresa = Name("ext"), modulo = Name("m");
        ExternalUser(empresa, "ana", "pw");
        EmptyDashboard(empresa, modulo, "d1");
        string png = await client.GetStringAsync($"/envioBase64/Index?modulo={modulo}&login=ana&senha=pw&lempresa={empresa}");
        // The first four bytes of the decoded answer must be the PNG file signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, Convert.FromBase64String(png)[..4]);
    }

    [Fact]
    public async Task DefaultDashboard_schedules_the_emailed_dashboard_lists_and_removes_it()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo));
        // A daily send of painel as a PDF at 08:30 to one address, with the subject and body
        // given.
        var made = await Json(await client.PostAsJsonAsync("/DefaultDashboard/PdfRespostaew", new { ewhorario = "08:30", tipo = "pdf", dashboardcurrentid = "painel", ewemail = "ana@example.com", subject1 = "Vendas", body1 = "Segue" }));
        Assert.True(made.P("success").GetBoolean());

        var jobs = (await Json(await client.GetAsync("/DefaultDashboard/ListarAgendamentos"))).EnumerateArray().ToList();
        // The job id joins the job prefix, login, company, module, format and dashboard with
        // underscores.
        string jobId = "ExecuteSendIA_ana_" + Empresa + "_" + modulo + "_pdf_painel";
        // "08:30" becomes the cron expression "30 8 * * *": minute 30, hour 8, every day.
        Assert.Equal("30 8 * * *", jobs.Single(j => j.P("jobId").GetString() == jobId).P("cron").GetString());

        // A job id belonging to another user is not removed and the answer says so.
        Assert.False((await Json(await client.PostAsync("/DefaultDashboard/ExcluirAgendamento?jobId=ExecuteSendIA_outro_x", null))).P("success").GetBoolean());
        Assert.True((await Json(await client.PostAsync("/DefaultDashboard/ExcluirAgendamento?jobId=" + jobId, null))).P("success").GetBoolean());
        // After the user's own job is removed, the list is empty again.
        Assert.Empty((await Json(await client.GetAsync("/DefaultDashboard/ListarAgendamentos"))).EnumerateArray());
    }

    [Fact]
    public async Task V8_screen_definition_item_data_and_layout()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));

        // Opening the screen with modo=cliente puts this client's context in client mode.
        string html = await client.GetStringAsync("/DefaultWebV8?modo=cliente&modulo=" + modulo);
        Assert.Contains("Vendas V8", html);
        Assert.Contains("\"grid1\"", html);

        var model = await Json(await client.PostAsJsonAsync("/DefaultWebV8/LoadModelV8", new { modulo, dashboard = "painel" }));
        Assert.Equal("vendasdb", model.P("dataSources")[0].P("connection").GetString());
        // Layout cells are keyed by item id with their width.
        var cells = model.P("layout").EnumerateArray().ToDictionary(c => c.P("id").GetString(), c => c.P("w").GetDouble());
        // The layout tree weighs the grid and the card 2:1, so on a 12-column grid they get 12 ×
        // 2/3 = 8 and 12 × 1/3 = 4.
        Assert.Equal(8, cells["grid1"]);
        Assert.Equal(4, cells["card1"]);

        var grid = await Json(await client.PostAsJsonAsync("/DefaultWebV8/SliceV8", new { modulo, dashboard = "painel", item = "grid1" }));
        var rows = grid.P("slice").P("rows").EnumerateArray()
            .ToDictionary(r => r.P("key")[0].GetString(), r => r.P("values")[0].GetDecimal());
        // The grid sums valor by region: Norte 10 + 20 = 30.
        Assert.Equal(30m, rows["Norte"]);
        Assert.Equal(5m, rows["Sul"]);
        var card = await Json(await client.PostAsJsonAsync("/DefaultWebV8/SliceV8", new { modulo, dashboard = "painel", item = "card1" }));
        // The card sums the calculated field dobro = valor × 2 over every row: (10 + 20 + 5) × 2 =
        // 70.
        Assert.Equal(70m, card.P("slice").P("rows")[0].P("values")[0].GetDecimal());

        // Opening the screen put this context in client mode; the layout is saved from a designer's context.
        var designer = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));
        var layout = new[] { new { id = "card1", x = 0, y = 0, w = 12, h = 10 }, new { id = "grid1", x = 0, y = 10, w = 12, h = 30 } };
        await Json(await designer.PostAsJsonAsync("/DefaultWebV8/SaveLayoutV8", new { modulo, dashboard = "painel", layout, hiddenItems = Array.Empty<string>() }));
        model = await Json(await client.PostAsJsonAsync("/DefaultWebV8/LoadModelV8", new { modulo, dashboard = "painel" }));
        // The layout saved by the designer is what the client context reads back, with grid1 at
        // height 30.
        Assert.Equal(30, model.P("layout").EnumerateArray().Single(c => c.P("id").GetString() == "grid1").P("h").GetDouble());
    }

    [Fact]
    public async Task V8_refuses_unknown_items_missing_dashboards_and_client_mode_layouts()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo), ("adm", "sim"));
        // A dashboard with no file answers 400, and the message names it as not found.
        var missing = await client.PostAsJsonAsync("/DefaultWebV8/LoadModelV8", new { modulo, dashboard = "nenhum" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("não encontrado", await missing.Content.ReadAsStringAsync());
        // An item absent from the dashboard answers 404 instead of an empty slice.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/DefaultWebV8/SliceV8", new { modulo, dashboard = "painel", item = "nada" })).StatusCode);
        // A dashboard name climbing out of the DashboardWeb folder is refused as a bad request.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/DefaultWebV8/LoadModelV8", new { modulo, dashboard = "../../x" })).StatusCode);

        // Without a login the screen sends the user out; outside designer mode the layout is not saved.
        Assert.Equal(HttpStatusCode.Redirect, (await Session(("lempresa", Empresa)).GetAsync("/DefaultWebV8?modo=cliente")).StatusCode);
        // A non-admin context explicitly set to client mode.
        var viewer = Session(("login", "bia"), ("lempresa", Empresa), ("modulo", modulo), ("modo", "cliente"));
        var refused = await viewer.PostAsJsonAsync("/DefaultWebV8/SaveLayoutV8", new { modulo, dashboard = "painel", layout = Array.Empty<object>(), hiddenItems = Array.Empty<string>() });
        Assert.NotEqual(HttpStatusCode.OK, refused.StatusCode);
        // The V8 layout would be stored next to the dashboard as painel.xml.v8.json, so its
        // absence shows nothing was written.
        Assert.False(File.Exists(Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo, "DashboardWeb", "painel.xml.v8.json")));

        // A user authorized for another module only gets neither this module's definition nor its data.
        string outro = Name("caio");
        // The new user is authorized only for the project "outro" in this company.
        Exec("Usuarios_Projetos.db", "INSERT INTO autorizados(projeto,usuario,empresa) VALUES('outro',@u,@e)", ("@u", outro), ("@e", Empresa));
        var alheio = Session(("login", outro), ("lempresa", Empresa), ("modulo", "outro"));
        Assert.NotEqual(HttpStatusCode.OK, (await alheio.PostAsJsonAsync("/DefaultWebV8/LoadModelV8", new { modulo, dashboard = "painel" })).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await alheio.PostAsJsonAsync("/DefaultWebV8/SliceV8", new { modulo, dashboard = "painel", item = "grid1" })).StatusCode);
    }

    [Fact]
    public async Task Report_designer_viewer_and_query_builder_routes_save_load_and_offer_connections()
    {
        string modulo = Project();
        var client = Session(("login", "ana"), ("lempresa", Empresa), ("modulo", modulo));
        // Opening the report page for the module lists report1 and the vendasdb connection and
        // creates report1.repx when the project has none.
        string html = await client.GetStringAsync("/Report?modulo=" + modulo);
        Assert.Contains("report1", html);
        Assert.Contains("vendasdb", html);
        string folder = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo);
        Assert.True(File.Exists(Path.Combine(folder, "report1.repx")));

        // The designer saves a report in the project's storage and opens it back.
        var layout = new MemoryStream();
        // A minimal report layout serialized to XML is what the designer posts.
        new XtraReport { DisplayName = "Vendas por região" }.SaveLayoutToXml(layout);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/DXXRD?reportUrl=vendas", new ByteArrayContent(layout.ToArray()))).StatusCode);
        Assert.True(File.Exists(Path.Combine(folder, "vendas.repx")));
        Assert.Contains("Vendas por região", await client.GetStringAsync("/DXXRD?reportUrl=vendas"));
        // The global report storage lists just this project's reports.
        Assert.Equal(["report1", "vendas"], ReportStorageWebExtension.Global.GetUrls().Keys.Order());
        // A report URL climbing out of the project folder is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/DXXRD?reportUrl=../fora")).StatusCode);

        // Another user opening the designer of another project leaves this user's storage in place.
        string outro = "mod" + Guid.NewGuid().ToString("N")[..6];
        // Reading "vendas" through the first client below checks that this other project's page
        // did not replace the first user's storage.
        await Session(("login", "bia"), ("lempresa", Empresa), ("modulo", outro)).GetStringAsync("/Report?modulo=" + outro);

        // The viewer opens it as a document; the query builder offers the project's connections.
        var pdf = await client.GetAsync("/DXXRDV?reportUrl=vendas");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // The body must start with the "%PDF" header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync())[..4]);
        var offered = await Json(await client.GetAsync("/DXXQB"));
        // The query builder answers a JSON object whose values include the project connection's
        // name.
        Assert.Contains(offered.EnumerateObject(), c => c.Value.GetString() == "vendasdb");
    }

    [Fact]
    public async Task Headless_renderer_picks_the_export_mode_and_rejects_blank_html()
    {
        var custom = XDocument.Parse("<Dashboard><Items><Grid ComponentName=\"g\" /><CustomItem ComponentName=\"c\" /></Items></Dashboard>");
        // A dashboard counts as needing a browser when any of its items is a CustomItem.
        Assert.True(DashboardExportMode.RequiresBrowser(custom));
        // When an item name is given, only that item decides: the grid "g" renders without a
        // browser.
        Assert.False(DashboardExportMode.RequiresBrowser(custom, "g"));
        Assert.True(DashboardExportMode.RequiresBrowser(custom, "c"));
        // An item name the dashboard does not contain throws instead of answering false.
        Assert.Throws<InvalidOperationException>(() => DashboardExportMode.RequiresBrowser(custom, "x"));
        // The sample dashboard holds only a grid and a card, so it never needs a browser.
        Assert.False(DashboardExportMode.RequiresBrowser(XDocument.Parse(DashboardXml)));
        // HTML that is only whitespace is refused before any rendering.
        await Assert.ThrowsAsync<ArgumentException>(() => new DashboardHeadlessRenderer().RenderizarHtmlPdfAsync(" "));

        // A capture comes back as a PNG data URL; saving it writes the image bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        string file = Path.Combine(AppFactory.WorkDir, "captura.png");
        // The data-URL prefix is removed and the base64 rest decoded, so the file holds exactly
        // the original seven bytes.
        await new DashboardHeadlessRenderer().SalvarBase64PngAsync("data:image/png;base64," + Convert.ToBase64String(png), file);
        Assert.Equal(png, File.ReadAllBytes(file));
    }

    /// <summary>
    /// Builds an archive in memory and reopens it for reading, the form
    /// DashboardImportArchive.Validate takes.
    /// </summary>
    private static ZipArchive Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream alive when the writing archive is disposed, and the dispose
        // is what writes the central directory.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        // Rewinding is needed because the read-mode archive starts reading from the stream's
        // current position.
        stream.Position = 0;
        return new ZipArchive(stream, ZipArchiveMode.Read);
    }

    [Fact]
    public void Import_archive_counts_dashboards_and_refuses_bad_entries()
    {
        // Only XML entries under DashboardWeb are counted: a.xml and b.xml give 2, and leia.txt is
        // ignored.
        Assert.Equal(2, DashboardImportArchive.Validate(Zip(("DashboardWeb/a.xml", DashboardXml), ("DashboardWeb/b.xml", "<Dashboard/>"), ("leia.txt", "x"))));
        // Two names differing only in case would collide on a case-insensitive disk, so the
        // archive is refused.
        Assert.Throws<InvalidDataException>(() => DashboardImportArchive.Validate(Zip(("DashboardWeb/a.xml", "<Dashboard/>"), ("DashboardWeb/A.XML", "<Dashboard/>"))));
        // An entry name that climbs out of DashboardWeb is refused.
        Assert.Throws<InvalidDataException>(() => DashboardImportArchive.Validate(Zip(("DashboardWeb/../a.xml", "<Dashboard/>"))));
        // An XML whose root is not Dashboard is refused.
        Assert.Throws<InvalidDataException>(() => DashboardImportArchive.Validate(Zip(("DashboardWeb/a.xml", "<Outro/>"))));
        // A dashboard outside the DashboardWeb folder is refused.
        Assert.Throws<InvalidDataException>(() => DashboardImportArchive.Validate(Zip(("outro/a.xml", "<Dashboard/>"))));
    }

    [Fact]
    public void BigQuery_rows_are_read_from_every_page_with_their_timestamps()
    {
        const string schema = "\"schema\":{\"fields\":[{\"name\":\"n\",\"type\":\"INTEGER\"},{\"name\":\"quando\",\"type\":\"TIMESTAMP\"}]}";
        // The local API answers the query POST with the first page, a page token and a job
        // reference, and answers the GET for the next page with the last page, which has no token.
        using var api = LocalApi.Json((r, _) => (200, r.HttpMethod == "POST"
            ? "{\"jobComplete\":true," + schema + ",\"rows\":[{\"f\":[{\"v\":\"1\"},{\"v\":\"1.7E9\"}]}],\"pageToken\":\"p2\",\"jobReference\":{\"jobId\":\"j1\"}}"
            : "{\"jobComplete\":true," + schema + ",\"rows\":[{\"f\":[{\"v\":\"2\"},{\"v\":null}]}]}"));
        // The BigQuery client points at the local API instead of Google's endpoint.
        var service = new Google.Apis.Bigquery.v2.BigqueryService(new Google.Apis.Services.BaseClientService.Initializer { BaseUri = api.Url });
        var t = TestSupport.Controller<DefaultDashboardController>(app, "GET", "").ExecutaQueryBigQuery(service, "p", "select n, quando from t");
        // Rows from both pages are read, and INTEGER values come back as long.
        Assert.Equal(new object[] { 1L, 2L }, t.Rows.Cast<System.Data.DataRow>().Select(r => r["n"]));
        // TIMESTAMP values are seconds since the epoch, so "1.7E9" reads as 1700000000 seconds, in
        // UTC; the second row's null stays empty.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).UtcDateTime, t.Rows[0]["quando"]);
    }

    // A json connection with a body is read by POST; with a token, it is sent as bearer in place of the login.
    [Fact]
    public void Json_connection_data_is_read_by_post_with_its_token()
    {
        // Every request gets the same single-row JSON array.
        using var api = LocalApi.Json((_, _) => (200, "[{\"codigo\":1,\"item\":\"Parafuso\"}]"));
        string token = Name("jtok"), post = Name("jpost");
        var c = TestSupport.Controller<DefaultDashboardController>(app, "GET", "", ("login", "ana"), ("lempresa", Empresa), ("modulo", "jsonmod"), ("parametroav", ""));
        // Two json connections share the same URL and body {'q':1}: the first has the token tok-1
        // in datasource along with a login and password, the second has neither.
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, usuario, tipo, servidor, datasource, login, senha, parameters) values ($t, $e, '', 'json', $s, 'tok-1', 'u', 'p', '{''q'':1}'), ($p, $e, '', 'json', $s, '', '', '', '{''q'':1}')",
            ("$t", token), ("$p", post), ("$e", Empresa), ("$s", api.Url + "dados"));

        // le_templates reads a connection by name and returns its rows as a DataTable.
        Assert.Equal("Parafuso", ((System.Data.DataTable)c.le_templates(token)).Rows[0]["item"]);
        // With a token present, the Authorization header carries it as a bearer instead of the
        // connection's login.
        Assert.Equal("Bearer tok-1", api.Requests[0].Headers["Authorization"]);
        Assert.Equal(1L, ((System.Data.DataTable)c.le_templates(post)).Rows[0]["codigo"]);
        // The single-quoted parameters are sent as the JSON body {"q":1}.
        Assert.Equal("{\"q\":1}", api.Requests[1].Body);
    }

    [Fact]
    public void Last_update_keeps_the_oldest_date_and_flags_sources_never_updated()
    {
        var early = new DateTimeOffset(2026, 1, 2, 9, 0, 0, TimeSpan.Zero);
        // Source "a" has two times one hour apart, and source "b" is a day later.
        var values = DashboardLastUpdate.Format([new("a", early.AddHours(1)), new("a", early), new("b", early.AddDays(1))]);
        // Each source keeps its oldest time, shown in local time as dd/MM/yyyy HH:mm:ss.
        Assert.Equal(early.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), values["a"]);
        // The "" key holds the oldest time over all sources, here a's, since b is later.
        Assert.Equal(values["a"], values[""]);
        // One source that was never updated (null) turns the overall value into the "not yet
        // updated" text.
        Assert.Equal("Ainda não atualizada", DashboardLastUpdate.Format([new("a", early), new("c", null)])[""]);
        // With no sources, the overall value is an empty string.
        Assert.Equal("", DashboardLastUpdate.Format([])[""]);
    }

    [Fact]
    public void V5_tab_permissions_become_V8_dashboard_permissions()
    {
        // A new temporary root keeps runs apart and away from the shared work directory.
        string root = Path.Combine(Path.GetTempPath(), "v5perm-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(root, "v5"), destination = Path.Combine(root, "v8");
        string project = Path.Combine(source, "emp", "cockpit", "wincockpit", "vendas");
        Directory.CreateDirectory(project);
        // Each key is company_project_login and its value is a tab position, so ana sits on tab 2
        // and bia on tab 9.
        File.WriteAllText(Path.Combine(source, "config.ini"), "emp_vendas_ana=2\nemp_vendas_bia=9\n");
        // The project has two tabs; tab 2 is titled "Vendas V8", which is the title of d2.
        File.WriteAllText(Path.Combine(project, "config_vendas.ini"), "[vendas]\ntabpages=2\ntabpages1=Resumo\ntabpages2=Vendas V8\n");
        string v8 = Path.Combine(destination, "emp", "intranet", "vendas", "DashboardWeb");
        Directory.CreateDirectory(v8);
        File.WriteAllText(Path.Combine(v8, "d1.xml"), "<Dashboard><Title Text=\"Resumo\" /></Dashboard>");
        File.WriteAllText(Path.Combine(v8, "d2.xml"), DashboardXml);

        var logged = new List<string>();
        // The login list repeats ("emp", "ana"); the logger gets the key and the message of each
        // problem.
        int incompatible = V5TabPermissionMigration.Run(source, destination, [("emp", "ana"), ("emp", "bia"), ("emp", "ana")], (a, b, c) => logged.Add(b + " " + c));

        // Only bia's position 9, beyond the two tabs, is counted as incompatible; the repeated ana
        // pair does not raise the count.
        Assert.Equal(1, incompatible);
        Assert.Contains(logged, l => l.StartsWith("emp_vendas_bia") && l.Contains("Posição de aba inválida"));
        var ini = V5TabPermissionMigration.ReadValues(Path.Combine(destination, "emp", "config_dashboard.ini"), "vendas");
        // Tab 2's title matches d2, so ana is allowed d2 and not d1, whose title is that of tab 1.
        Assert.Equal("True", ini["d2_ana_permissao"]);
        Assert.Equal("False", ini["d1_ana_permissao"]);
    }
}

/// <summary>
/// Looks up a JSON property by name ignoring case, since some routes answer in PascalCase and
/// others in camelCase.
/// </summary>
internal static class JsonByName
{
    /// <summary>
    /// First throws when no property matches, so a missing name fails the test instead of returning
    /// a default element.
    /// </summary>
    public static JsonElement P(this JsonElement e, string name) => e.EnumerateObject().First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}
