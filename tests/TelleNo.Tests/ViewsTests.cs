/*
 * Checks that each screen's markup carries the data its controller action gathers from the
 * program's SQLite stores. A test either fetches a page with a logged-in HttpClient built by
 * Session and reads it through Page, which fails on any status but 200, or builds the controller
 * with Screen or AdminScreen, calls the action and hands its result to Render with the view name.
 * Rows are seeded beforehand with Exec or the BiModule and HelpDatabase helpers. PivotOptions
 * lifts the pivot grid's option object out of the rendered script, so field areas, formats and
 * widths can be asserted as JSON.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// The screens of the compiled views, each rendered by its controller's action in the started
/// program: over HTTP where the screen is reachable, else (behind the licence check, which writes
/// its warning first) through the program's own view engine with the ViewBag the action filled.
/// </summary>
[Collection("app")]
public class ViewsTests
{
    /// <summary>
    /// The started program of the "app" collection; every client and controller the helpers below
    /// build comes from it.
    /// </summary>
    private readonly AppFactory factory;

    public ViewsTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>A browser logged in with the given context values.</summary>
    private HttpClient LoggedIn(params (string key, string value)[] values) => Session(factory, values);

    /// <summary>
    /// The administrator context most HTTP tests use: login adm with adm=sim on company emp1,
    /// multi=true and scenario padrao. The module is empty unless a BI test passes the one Module
    /// created, which the page then reads its fields from.
    /// </summary>
    private HttpClient Admin(string modulo = "") =>
        LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", "emp1"), ("multi", "true"), ("modulo", modulo), ("cenario", "padrao"));

    /// <summary>A controller of the started program on a routed request of its own with the given context.</summary>
    private T Screen<T>(string query, params (string key, string value)[] values) where T : Controller
    {
        // The query string is given to the request as well as to the action, e.g. "?nome=c1" for
        // the connection form that opens an existing connection.
        var c = Controller<T>(factory, "GET", query, values);
        // Gives the request an endpoint, so code that reads the routed endpoint finds one; it has
        // no delegate or metadata, only the display name "screen".
        c.HttpContext.SetEndpoint(new Endpoint(null, null, "screen"));
        return c;
    }

    /// <summary>
    /// Unlike Admin, this context has no scenario but has criadoem, the current time in round-trip
    /// ("o") format; the company defaults to emp1 and can be swapped for a company seeded by the
    /// test.
    /// </summary>
    private T AdminScreen<T>(string empresa = "emp1", string modulo = "", string query = "") where T : Controller =>
        Screen<T>(query, ("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"), ("modulo", modulo), ("criadoem", DateTime.Now.ToString("o")));

    private static async Task<string> Page(HttpClient client, string url)
    {
        var r = await client.GetAsync(url);
        string html = await r.Content.ReadAsStringAsync();
        // The status code and the whole body form the failure message, so a failing page shows the
        // error markup it returned.
        Assert.True(r.StatusCode == HttpStatusCode.OK, (int)r.StatusCode + " " + html);
        return html;
    }

    /// <summary>A BI module of emp1 reading a SQLite connection with sales rows (codigo, regiao, valor).</summary>
    private static string Module() =>
        BiModule("emp1", "create table vendas (codigo integer primary key, regiao text, valor real);insert into vendas values (1,'Sul',100),(2,'Norte',30);",
            "select codigo, regiao, valor from vendas");

    /// <summary>The help database (knowledge base and version history) the config points at, for the duration of a test.</summary>
    private static IDisposable HelpDatabase() =>
        TestSupport.HelpDatabase("('1','Como publicar um painel','Dashboards','Passo a passo','2026-01-02',1)",
            "('v1','Melhoria','Filtro por categoria no histórico','2026-02-03 10:00',1)");

    /// <summary>The options the page gives its DevExtreme pivot grid.</summary>
    private static JsonElement PivotOptions(string html)
    {
        // Points just past the opening parenthesis of the dxPivotGrid call; the slice below ends
        // at the first ");});</script>" after it, leaving the call's option object alone.
        int start = html.IndexOf("dxPivotGrid(") + "dxPivotGrid(".Length;
        // Client functions (function() {...}) are script, not JSON: read as null.
        string json = System.Text.RegularExpressions.Regex.Replace(html[start..html.IndexOf(");});</script>", start)], @"function\(\)\s*\{[^}]*\}", "null");
        return JsonDocument.Parse(json).RootElement;
    }

    [Fact]
    public async Task Help_page_shows_the_version_labels_the_action_works_out()
    {
        string html = await Page(Admin(), "/Ajuda/Ajuda");
        // Razor writes non-ASCII letters as hexadecimal character references, so "ã" is expected
        // as &#xE3;.
        Assert.Contains("<label id=\"Labelatual\">Vers&#xE3;o atual: ", html);
        Assert.Contains("<label id=\"Labelver\">", html);
    }

    [Fact]
    public async Task Knowledge_base_lists_the_active_articles_of_its_database()
    {
        // The help database exists only inside this block, holding the article row passed in
        // HelpDatabase above.
        using (HelpDatabase())
        {
            string html = await Page(Admin(), "/Ajuda/BaseConhecimento");
            Assert.Contains("Como publicar um painel", html);
            Assert.Contains("Dashboards", html);
        }
    }

    [Fact]
    public async Task Version_history_lists_its_entries_and_says_when_it_has_no_database()
    {
        using (HelpDatabase())
            Assert.Contains("Filtro por categoria no hist", await Page(Admin(), "/Ajuda/HistoricoVersoes"));
        // Outside the using block the database is gone, so the same URL now answers with the "not
        // yet available" message instead of an error.
        Assert.Contains("O Hist&#xF3;rico de Vers&#xF5;es ainda n&#xE3;o est&#xE1; dispon&#xED;vel.", await Page(Admin(), "/Ajuda/HistoricoVersoes"));
    }

    [Fact]
    public async Task Groups_screen_lists_the_groups_of_the_company()
    {
        string empresa = Name("emp");
        // The group is added through the action on one controller, and a second controller on its
        // own request renders the list, as a later visit would.
        var add = AdminScreen<CadastroGruposController>(empresa);
        add.btnAdicionar(new GrupoInput { nome = "Financeiro", ordemg = 1 });
        var screen = AdminScreen<CadastroGruposController>(empresa);
        Assert.Contains("<tr data-nome=\"Financeiro\"", await Render(screen, screen.CadastroGrupos(), "CadastroGrupos"));
    }

    [Fact]
    public async Task Profiles_screen_lists_the_users_and_projects_to_authorise()
    {
        string empresa = Name("emp");
        // One user and one application of the company seed the two lists the profiles screen
        // offers for authorisation.
        Exec("User.db", "insert into usuarios (usuario, empresa) values ('ana', @e)", ("@e", empresa));
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo) values (@e, 'vendas')", ("@e", empresa));
        var screen = AdminScreen<CadastroPerfisController>(empresa);
        string html = await Render(screen, screen.CadastroPerfis(""), "CadastroPerfis");
        Assert.Contains("<option value=\"ana\">ana</option>", html);
        Assert.Contains("<option value=\"vendas\">vendas</option>", html);
    }

    [Fact]
    public async Task Statistics_screen_offers_only_the_users_company_to_a_single_company_user()
    {
        string empresa = Name("emp");
        // With multi empty the user belongs to one company, so the company list is disabled and
        // holds that company alone.
        var screen = Screen<ConexoesController>("", ("login", "gestor"), ("adm", "sim"), ("lempresa", empresa), ("multi", ""));
        string html = await Render(screen, screen.Estatistica(empresa), "Estatistica");
        Assert.Contains("<select class=\"form-select\" disabled=\"disabled\" id=\"ddlNomeEmpresa\"", html);
        Assert.Contains("value=\"" + empresa + "\">" + empresa + "</option>", html);
    }

    [Fact]
    public async Task Integrations_page_shows_the_company_integrations_and_returns_to_its_context()
    {
        var client = Admin();
        string html = await Page(client, "/Conexoes/Integracoes");
        // Session puts the context id in the client's X-Ctx header; the page's back button must
        // carry the same id in its ctx query value.
        Assert.Contains("location.href='/Conexoes/Listar?ctx=" + client.DefaultRequestHeaders.GetValues("X-Ctx").Single() + "'", html);
        // Google is not authorised for the company yet: the login button shows, not the logout one.
        Assert.Contains("id=\"loginGoogle\"", html);
        Assert.DoesNotContain("id=\"logoutGoogle\"", html);
        // SharePoint and OneDrive Empresarial load and save their settings for the provider of the button pressed.
        Assert.Contains("url:'/Conexoes/ObterConfigMicrosoft',contentType:'application/json',data:JSON.stringify({provider:provider})", html);
        Assert.Contains("url:'/Conexoes/SalvarConfigMicrosoft',contentType:'application/json',data:JSON.stringify({provider:$('#msProvider').val()", html);
    }

    [Fact]
    public async Task Connection_form_shows_the_company_and_the_connection_types()
    {
        var screen = AdminScreen<ConexoesController>();
        // Empty name and second argument open the blank form, pre-filled with the session's
        // company.
        string html = await Render(screen, screen.CriarOuEditar("", ""), "CriarOuEditar");
        Assert.Contains("value=\"emp1\"", html);
        Assert.Contains("<option value=\"SQLite\">SQLite</option>", html);
    }

    [Fact]
    public async Task Connection_form_opens_an_existing_connection_with_its_name_and_type_locked()
    {
        string nome = Name("c");
        // The connection row is seeded under its own name so the form has a record to load; the
        // same name goes in the query and in the action's argument.
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, usuario, tipo) values (@n, 'emp1', '', 'SQLite')", ("@n", nome));
        var screen = AdminScreen<ConexoesController>("emp1", "", "?nome=" + nome);
        string html = await Render(screen, screen.CriarOuEditar(nome, ""), "CriarOuEditar");
        Assert.Contains("<input type=\"text\" id=\"nome\" name=\"nome\" value=\"" + nome + "\" disabled />", html);
        Assert.Contains("<select class=\"form-select\" disabled=\"disabled\" id=\"tipoconexao\"", html);
        Assert.Contains("<option selected=\"selected\" value=\"SQLite\">SQLite</option>", html);
    }

    [Fact]
    public async Task Report_settings_show_the_project_of_the_module()
    {
        string modulo = Module();
        // The module goes into both the session context and the query, from which the settings
        // screen reads the project.
        var screen = AdminScreen<ConfiguracoesRelatorioController>("emp1", modulo, "?modulo=" + modulo);
        string html = await Render(screen, screen.ConfiguracoesRelatorio(), "ConfiguracoesRelatorio");
        Assert.Contains(modulo, html);
        Assert.Contains("Vendas", html);
    }

    [Fact]
    public async Task User_settings_show_the_login()
    {
        // A plain login context without adm flags beyond adm=sim, enough for the user settings
        // page to print the login.
        var screen = Screen<ConfiguracoesUsuarioController>("", ("login", "carla"), ("adm", "sim"), ("lempresa", "emp1"));
        Assert.Contains("carla", await Render(screen, screen.ConfiguracoesUsuario(), "ConfiguracoesUsuario"));
    }

    [Fact]
    public async Task Dictionary_property_editor_opens_for_a_connection()
    {
        string nome = Name("c");
        // The type is stored in lower case here, unlike the "SQLite" of the connection form tests.
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, tipo) values (@n, 'emp1', 'sqlite')", ("@n", nome));
        string html = await Page(Admin(), "/Configuracoesdicionarioweb/Configuracoesdicionarioweb?id=" + nome);
        Assert.Contains("Dicion&#xE1;rio de dados", html);
        // A connection name is not a numeric object id: the editor opens with no object.
        Assert.Contains("<input type=\"hidden\" id=\"objetoId\" value=\"0\">", html);
    }

    [Fact]
    public async Task Bi_dictionary_lists_the_module_fields_with_their_labels()
    {
        string modulo = Module();
        // Field labels are kept in Config.db under the key company_module_field_label; here
        // emp1_<module>_valor_runningTotal renames the running total of valor only.
        Exec("Config.db", "insert or replace into config (key, value) values (@k, 'Acumulado do ano')", ("@k", "emp1_" + modulo + "_valor_runningTotal"));
        string html = await Page(Admin(modulo), "/DicionarioBI/DicionarioBI");
        Assert.Contains("<tr><td>regiao</td>", html);
        // Labels are per field: the one saved for valor names its running total, the others keep the default.
        int valor = html.IndexOf("<tr><td>valor</td>");
        Assert.Contains("<option value=\"runningTotal\">Acumulado do ano</option>", html[valor..html.IndexOf("</tr>", valor)]);
        int regiao = html.IndexOf("<tr><td>regiao</td>");
        Assert.Contains("<option value=\"runningTotal\">Acumulado</option>", html[regiao..html.IndexOf("</tr>", regiao)]);
    }

    [Fact]
    public async Task Dashboard_page_binds_the_viewer_to_the_dashboard_of_the_query()
    {
        string modulo = Module();
        // The dashboard id comes from the dashboardid query value and the viewer opens in
        // ViewerOnly mode.
        string html = await Page(Admin(modulo), "/DefaultWeb?modulo=" + modulo + "&dashboardid=dashboard7");
        Assert.Contains("<div id=\"dashboardViewer\" data-controller=\"DefaultWeb\" data-dashboard-id=\"dashboard7\" data-working-mode=\"ViewerOnly\" data-initial-dashboard-state=\"137\"></div>", html);
    }

    [Fact]
    public async Task Indicators_page_is_reached_from_the_accounting_centre()
    {
        var client = Admin();
        // The client hands back the redirect instead of following it, so its Location header can
        // be read here.
        var r = await client.GetAsync("/CentralContabil?modulo=IND");
        Assert.Equal("/Indicadores?modulo=IND", r.Headers.Location?.OriginalString);
        string html = await Page(client, "/Indicadores?modulo=IND");
        // The target page carries the client's context id and the adm flag in attributes of its
        // body tag.
        Assert.Contains("<body data-ctx=\"" + client.DefaultRequestHeaders.GetValues("X-Ctx").Single() + "\" data-adm=\"sim\"", html);
        Assert.Contains("<h1>Indicadores Empresariais</h1>", html);
    }

    [Fact]
    public async Task Dashboard_page_restores_the_saved_dashboard_and_audit_mode()
    {
        // With a saved dashboard state, a dashId of 42 and audit mode on in the session, the
        // viewer opens in View mode on dashboard 42 with no query values.
        var client = LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", "emp1"), ("DashboardStateInitial", "{}"), ("dashId", "42"), ("chckAuditoria", "True"));
        Assert.Contains("data-working-mode=\"View\" data-initial-dashboard-state=\"42\"", await Page(client, "/DefaultWeb"));
    }

    [Fact]
    public async Task Old_grid_screen_shows_the_module_fields_and_its_saved_layout_loads_back()
    {
        string modulo = Module();
        var c = AdminScreen<DefaultController>("emp1", modulo, "?modulo=" + modulo);
        // Field names come from dataField of each entry in dataSource.fields of the grid's
        // options.
        var fields = PivotOptions(await Render(c, c.Default(), "Default")).GetProperty("dataSource").GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("dataField").GetString());
        Assert.Contains("regiao", fields);
        Assert.Contains("valor", fields);

        // After saving with fixarexpl set, custom_load returns the saved layout as a JSON string
        // in the message property of its ObjectResult value.
        c.btnsalvarlayout(new SalvarlayoutInput { fixarexpl = true, zero = "nao", bifontsize = "12" });
        var loaded = JsonSerializer.SerializeToElement(((ObjectResult)c.custom_load(new ICustom())).Value).GetProperty("message").GetString();
        // Maps each saved field to its expanded flag, so the checks below can look up regiao and
        // valor by name.
        var expanded = JsonDocument.Parse(loaded).RootElement.GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("dataField").GetString(), f => f.GetProperty("expanded").GetBoolean());
        Assert.True(expanded["regiao"]);
        Assert.True(expanded["valor"]);
    }

    /// <summary>The BI pivot view, rendered by name with field specs of the test's own in the ViewBag the Default action fills.</summary>
    private async Task<string> Pivot(string fields, string fieldsc)
    {
        // The Default view is rendered directly with a ViewBag the test fills, instead of running
        // the Default action, so the field specs are exactly the ones passed in.
        var c = AdminScreen<DefaultController>("emp1", "vendas", "?modulo=vendas");
        c.ViewBag.fields = fields;
        c.ViewBag.fieldsc = fieldsc;
        c.ViewBag.LabelmText = "Vendas";
        c.ViewBag.logotipoempresa = "/logos/emp1.png";
        // The ViewResult shares the controller's ViewData, which is how the ViewBag values set
        // above reach the view.
        return await Render(c, new ViewResult { ViewName = "Default", ViewData = c.ViewData }, "Default");
    }

    [Fact]
    public async Task Bi_pivot_page_builds_the_grid_of_the_module_fields()
    {
        // Fields are separated by "||" and their parts by "**": name, a code, width, caption and
        // format. Here "regiao**0**120**Região**texto" becomes a row field captioned Região, 120
        // wide, and "valor**2**90**Valor**2" a data field formatted #,###,##0.00.
        string html = await Pivot("regiao**0**120**Região**texto||valor**2**90**Valor**2", "");
        Assert.Contains("<img src=\"/logos/emp1.png\" alt=\"Logo\" style=\"height:24px; margin-right:8px;\" /><span id=\"Labelm\">Vendas</span>", html);
        Assert.Contains("<option value=\"xlsx\">Excel</option>", html);
        var options = PivotOptions(html);
        // The grid's saved state is kept under pivot_ followed by the module, here pivot_vendas.
        Assert.Equal("pivot_vendas", options.GetProperty("stateStoring").GetProperty("storageKey").GetString());
        var fields = options.GetProperty("dataSource").GetProperty("fields").EnumerateArray().ToList();
        Assert.Equal(("Região", "row", 120), (fields[0].GetProperty("caption").GetString(), fields[0].GetProperty("area").GetString(), fields[0].GetProperty("width").GetInt32()));
        Assert.Equal(("valor", "data", "#,###,##0.00"), (fields[1].GetProperty("dataField").GetString(), fields[1].GetProperty("area").GetString(), fields[1].GetProperty("format").GetString()));
    }

    [Fact]
    public async Task Bi_pivot_moves_numbers_out_of_rows_and_adds_variation_and_calculated_fields()
    {
        // valor carries code 0 (row) but is numeric, and codigo has code 9; both end up in the
        // filter area. The percentOfGrandTotal suffix adds a percent field, and the calculated
        // spec "ticket**Ticket**Sum(valor)/Sum(codigo)**Monetário" adds ticket.
        string html = await Pivot("valor**0**90**Valor**2**percentOfGrandTotal||codigo**9**80**Código**texto", "ticket**Ticket**Sum(valor)/Sum(codigo)**Monetário");
        // Generated fields have a name of their own and the others only a dataField, so entries
        // are keyed by name when present.
        var fields = PivotOptions(html).GetProperty("dataSource").GetProperty("fields").EnumerateArray().ToDictionary(f => f.TryGetProperty("name", out var n) ? n.GetString() : f.GetProperty("dataField").GetString());
        Assert.Equal("filter", fields["valor"].GetProperty("area").GetString());
        Assert.Equal("filter", fields["codigo"].GetProperty("area").GetString());
        Assert.Equal("##0.00%", fields["valor_PercentOfGrandTotal"].GetProperty("format").GetString());
        // The calculated field brings in a hidden helper field __calc_valor for the value it sums.
        Assert.False(fields["__calc_valor"].GetProperty("visible").GetBoolean());
        Assert.Equal("valor", fields["ticket"].GetProperty("dataField").GetString());
        // Sum(valor)/Sum(codigo) is reduced to valor/codigo, with the first field it names as
        // dataField and "Monetário" giving the currency format type.
        Assert.Equal("valor/codigo", fields["ticket"].GetProperty("calculateSummaryValue").GetString());
        Assert.Equal("currency", fields["ticket"].GetProperty("format").GetProperty("type").GetString());
    }
}
