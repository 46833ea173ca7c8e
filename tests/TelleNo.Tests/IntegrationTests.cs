/*
 * Exercises the integration services against the started program. A local HTTP server (LocalApi)
 * plays a paged sales API or a financial search API, and connections are written straight into
 * Conexoes.db. Each test then drives the connection test route, the manual sync job, the offline
 * store or the JSON reader, and checks what they stored, requested or reported. The OAuth, Google
 * token and Cobli tests need no outside server: they go through the program's routes, its token
 * service and a private converter reached by reflection. All tests share the "app" collection
 * fixture, so a connection is replaced by name before each use.
 */
using System.Data;
using System.Net;
using System.Text.Json;
using System.Web;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using BIWebIA.Hangfire_Jobs;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>Integration services: JSON APIs, ERP offline, OAuth callbacks, Google tokens.</summary>
[Collection("app")]
public class IntegrationTests
{
    /// <summary>
    /// The running program, shared by every test class of the "app" collection; sessions, browsers
    /// and the static services all work on it.
    /// </summary>
    readonly AppFactory factory;
    public IntegrationTests(AppFactory factory) => this.factory = factory;

    /// <summary>
    /// A browser whose context holds an administrator ("adm" = "sim") of the given company in
    /// module BI, made through TestSupport.Session.
    /// </summary>
    HttpClient Session(string empresa = "EMP1", string login = "adm") =>
        TestSupport.Session(factory, ("login", login), ("adm", "sim"), ("lempresa", empresa), ("modulo", "BI"));

    /// <summary>Sales of January 2026, answered by date window and page like a paged JSON API.</summary>
    static readonly (int Id, string Date)[] Sales = { (1, "2026-01-02"), (2, "2026-01-05"), (3, "2026-01-09"), (4, "2026-01-12"), (5, "2026-01-14") };

    /// <summary>
    /// Plays a paged sales API for LocalApi.Json. It filters Sales to the inicio–fim window, slices
    /// that by pagina and tamanho, and reports the window's size as total so the reader can stop.
    /// Dates compare as ISO text, so ordinal order is date order. With inicio=2026-01-01 and
    /// fim=2026-01-10, sales 1–3 match, and page 2 of size 2 holds only sale 3.
    /// </summary>
    static (int, string) SalesApi(HttpListenerRequest request, LocalApi api)
    {
        var q = request.QueryString;
        // The key is checked only when the address carries token, so the reader error test can
        // provoke a 401 while every other test sends no token.
        if (q["token"] != null && request.Headers["X-Api-Key"] != "k1") return (401, "{\"erro\":\"chave\"}");
        // A missing inicio or fim is null, which CompareOrdinal orders before any string, so a
        // missing fim leaves the window empty.
        var inWindow = Sales.Where(s => string.CompareOrdinal(s.Date, q["inicio"]) >= 0 && string.CompareOrdinal(s.Date, q["fim"]) <= 0).ToList();
        // Missing paging parameters default to page 1 of size 100, so a request without paging
        // gets the whole window.
        int page = int.Parse(q["pagina"] ?? "1"), size = int.Parse(q["tamanho"] ?? "100");
        // The second page of the first window is refused once (rate limit) before it is served.
        if (page == 2 && q["inicio"] == "2026-01-01" && api.Once("429")) return (429, "{}");
        // Each item holds what the assertions read: valor is Id × 10.5 (sale 3 gives 31.5),
        // created_at is an ISO timestamp, and itens is a nested array.
        var data = inWindow.Skip((page - 1) * size).Take(size)
            .Select(s => new { id = s.Id, valor = s.Id * 10.5, created_at = s.Date + "T10:00:00", itens = new[] { new { sku = "P" + s.Id } } });
        return (200, JsonSerializer.Serialize(new { data, total = inWindow.Count }));
    }

    /// <summary>
    /// Reader options for the sales API: pages of 2 and windows of 10 days over the inicio–fim
    /// range. There are no delays, so the tests run at once, and 2 retries cover the single 429
    /// that SalesApi gives.
    /// </summary>
    static readonly string SalesOptions = JsonSerializer.Serialize(new
    {
        Enabled = true, ItemsPath = "data", TotalPath = "total", PageParameter = "pagina", PageSizeParameter = "tamanho", PageSize = 2,
        KeyField = "id", StartDateParameter = "inicio", EndDateParameter = "fim", WindowDays = 10,
        DelayMilliseconds = 0, WindowDelayMilliseconds = 0, Retries = 2
    });

    /// <summary>
    /// Writes a json connection of company EMP1 straight into Conexoes.db, with header X-Api-Key,k1
    /// and bget True. Saving the same nome again replaces the row, so a test can change the
    /// address, parameters, options or cron between runs.
    /// </summary>
    static void SaveJsonConnection(string nome, string servidor, string parameters, string options, string cron = "")
    {
        using var cn = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, "Conexoes.db"));
        cn.Open();
        using var cmd = cn.CreateCommand();
        // The json_options, json_cron and json_log_email columns are added as TEXT when the table
        // lacks them, so the insert below always finds its columns.
        cmd.CommandText = "PRAGMA table_info(conexoes)";
        var columns = new HashSet<string>();
        using (var r = cmd.ExecuteReader()) while (r.Read()) columns.Add(r.GetString(1));
        foreach (var name in new[] { "json_options", "json_cron", "json_log_email" }.Where(n => !columns.Contains(n)))
        {
            cmd.CommandText = "ALTER TABLE conexoes ADD COLUMN " + name + " TEXT";
            cmd.ExecuteNonQuery();
        }
        // Delete and insert run in one command, so at most one row per company and name remains.
        cmd.CommandText = "DELETE FROM conexoes WHERE empresa='EMP1' AND nome=$n; INSERT INTO conexoes (nome,empresa,usuario,tipo,servidor,pheader,parameters,mask_data,bget,json_options,json_cron) " +
                          "VALUES ($n,'EMP1','','json',$s,'X-Api-Key,k1',$p,'','True',$o,$c)";
        cmd.Parameters.AddWithValue("$n", nome);
        cmd.Parameters.AddWithValue("$s", servidor);
        cmd.Parameters.AddWithValue("$p", parameters);
        cmd.Parameters.AddWithValue("$o", options);
        cmd.Parameters.AddWithValue("$c", cron);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The stored connection row as the sync job finds it, ready to pass to
    /// JsonApiConnectionReader.Read.
    /// </summary>
    static DataRow Connection(string nome) => JsonConnectionSyncJob.Find(new BaseController(), "EMP1", nome, "");

    // Tested from the connections screen: the paged reader answers with its first page.
    [Fact]
    public async Task Json_api_connection_test_reads_the_first_page()
    {
        using var api = LocalApi.Json(SalesApi);
        // Touching factory.Services makes sure the program is started before its static services
        // are called.
        _ = factory.Services;
        var r = await PostJson(Session(), "/Conexoes/btntestar", new
        {
            nome = "vendas_api", tipo = "json", servidor = api.Url + "vendas", bget = true, pheader = "X-Api-Key,k1",
            parameters = "inicio=2026-01-01&fim=2026-01-15", mask_data = "", cstring = "", senha = "x", json_options = SalesOptions
        });
        Assert.True(r.GetProperty("bret").GetBoolean(), r.ToString());
        Assert.Contains("id", r.GetProperty("campos").EnumerateArray().Select(e => e.GetString()));
        // Only one request is made: the test stops after the first page, although the window holds
        // more sales than one page of 2.
        Assert.Single(api.Requests);
    }

    // A scheduled load pages every window of the API (retrying a 429), stores it offline, and the
    // dashboard then reads the local copy with its dates typed.
    [Fact]
    public void Json_sync_job_loads_all_windows_and_pages_and_the_dashboard_reads_the_copy()
    {
        using var api = LocalApi.Json(SalesApi);
        _ = factory.Services;
        SaveJsonConnection("vendas_sync", api.Url + "vendas", "inicio=2026-01-01&fim=2026-01-15", SalesOptions);

        // Runs the sync at once instead of waiting for a cron; its status is then looked up under
        // the job id.
        JsonConnectionSyncJob.ExecuteManualRun("EMP1", "vendas_sync", "", null, CancellationToken.None);

        var bc = new BaseController();
        var status = ErpOfflineService.GetScheduleSyncStatuses(bc, "EMP1", "json")[JsonConnectionSyncJob.JobId("EMP1", "vendas_sync", "")];
        Assert.Equal("completed", status.Status);
        // All five sales are stored, although no answer holds more than two.
        Assert.Equal(5, status.RowCount);
        // Window 1 (3 sales): pages 1, 2 (refused once, then served); window 2 (2 sales): page 1, total reached.
        Assert.Equal(4, api.Requests.Count);

        // The connection is saved again with an hourly cron; Read must now answer from the stored
        // copy, which the unchanged request count below checks.
        SaveJsonConnection("vendas_sync", api.Url + "vendas", "inicio=2026-01-01&fim=2026-01-15", SalesOptions, "0 * * * *");
        var requests = api.Requests.Count;
        var local = JsonApiConnectionReader.Read(bc, Connection("vendas_sync"), "EMP1");
        Assert.Equal(requests, api.Requests.Count);
        // The ids are sorted before comparing, because the stored order is not asserted.
        Assert.Equal(new[] { 1L, 2, 3, 4, 5 }, local.Rows.Cast<DataRow>().Select(x => Convert.ToInt64(x["id"])).OrderBy(x => x));
        Assert.Equal(typeof(DateTime), local.Columns["created_at"].DataType);
        // The nested itens array is kept as compact JSON text in one column.
        Assert.Equal("[{\"sku\":\"P3\"}]", local.Select("id=3")[0]["itens"]);
    }

    [Fact]
    public void Json_reader_reports_refusals_wrong_items_path_and_missing_dates()
    {
        using var api = LocalApi.Json(SalesApi);
        _ = factory.Services;
        var bc = new BaseController();

        // token=1 makes SalesApi check the key. The row's header is then overwritten in memory
        // with a wrong key, so only this read is refused with 401.
        SaveJsonConnection("vendas_err", api.Url + "vendas?token=1", "inicio=2026-01-01&fim=2026-01-15", SalesOptions);
        var row = Connection("vendas_err");
        row["pheader"] = "X-Api-Key,wrong";
        var refused = Assert.Throws<HttpRequestException>(() => JsonApiConnectionReader.Read(bc, row, "EMP1", true));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The text from Describe begins with the refused status.
        Assert.StartsWith("A API respondeu 401", JsonSyncFailure.Describe(refused));

        // Replacing the quoted "data" changes only ItemsPath, the one value written that way. The
        // answer has no root property itens, so the error must name that path.
        SaveJsonConnection("vendas_err", api.Url + "vendas", "inicio=2026-01-01&fim=2026-01-15", SalesOptions.Replace("\"data\"", "\"itens\""));
        var path = Assert.Throws<JsonApiConnectionReader.LoadException>(() => JsonApiConnectionReader.Read(bc, Connection("vendas_err"), "EMP1", true));
        Assert.Contains("'itens'", path.Message);

        // Without fim, the read fails with a LoadException that names the missing parameter.
        SaveJsonConnection("vendas_err", api.Url + "vendas", "inicio=2026-01-01", SalesOptions);
        var dates = Assert.Throws<JsonApiConnectionReader.LoadException>(() => JsonApiConnectionReader.Read(bc, Connection("vendas_err"), "EMP1", true));
        Assert.Contains("'fim' ausente", dates.Message);
    }

    // A date parameter sent with a UTC marker keeps its instant as epoch milliseconds.
    [Fact]
    public void Json_date_parameter_with_utc_marker_keeps_its_instant()
    {
        // Only the parameters listed in UnixMillisecondsParameters are converted. The Z marker
        // makes the time UTC, so the value equals that of a DateTimeOffset at offset zero.
        var query = HttpUtility.ParseQueryString("inicio=2026-01-10T12:00:00Z");
        JsonApiDateSupport.ConvertQueryParameters(query, new JsonApiOptions { UnixMillisecondsParameters = "inicio" });
        Assert.Equal(new DateTimeOffset(2026, 1, 10, 12, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds().ToString(), query["inicio"]);
    }

    // Period reconciliation (BomControle Financeiro/PesquisaDetalhada) and the rateio projection of its records.
    [Fact]
    public void Reconciled_period_removes_records_gone_from_the_source_and_rateio_is_projected()
    {
        // Records 1 and 2 fall in January and record 3 in February. Record 1 splits its rateio by
        // percentage, record 3 by a fixed value, and record 2 has none.
        var source = new List<object>
        {
            new { Id = 1, DataVencimento = "2026-01-05T00:00:00", Valor = 100, Rateio = new object[] { new { NomeDepartamento = "Vendas", Percentual = 60 }, new { NomeDepartamento = "Adm", Percentual = 40 } } },
            new { Id = 2, DataVencimento = "2026-01-20T00:00:00", Valor = 50, Rateio = Array.Empty<object>() },
            new { Id = 3, DataVencimento = "2026-02-10T00:00:00", Valor = 80, Rateio = new object[] { new { NomeDepartamento = "Adm", Valor = 80 } } },
        };
        // Returns the records whose first 10 characters of DataVencimento lie between DataInicio
        // and DataTermino as ISO text. It reads the captured list on each call, so removing an
        // item later changes the answers.
        using var api = LocalApi.Json((req, _) =>
        {
            var items = source.Where(i => string.Compare(JsonSerializer.SerializeToElement(i).GetProperty("DataVencimento").GetString()[..10], req.QueryString["DataInicio"], StringComparison.Ordinal) >= 0 &&
                                          string.Compare(JsonSerializer.SerializeToElement(i).GetProperty("DataVencimento").GetString()[..10], req.QueryString["DataTermino"], StringComparison.Ordinal) <= 0);
            return (200, JsonSerializer.Serialize(new { Itens = items }));
        });
        _ = factory.Services;
        // Sixty-day windows hold the whole 2026-01-01 to 2026-02-28 range in one window.
        // ReconcilePeriod lets a read of a period drop stored records that the source no longer
        // returns within it.
        var options = JsonSerializer.Serialize(new
        {
            Enabled = true, ItemsPath = "Itens", KeyField = "Id", StartDateParameter = "DataInicio", EndDateParameter = "DataTermino",
            WindowDays = 60, ReconcilePeriod = true, DelayMilliseconds = 0, WindowDelayMilliseconds = 0
        });
        var url = api.Url + "integracao/Financeiro/PesquisaDetalhada";
        SaveJsonConnection("financeiro", url, "DataInicio=2026-01-01&DataTermino=2026-02-28", options);
        // The first run stores all three records.
        JsonConnectionSyncJob.ExecuteManualRun("EMP1", "financeiro", "", null, CancellationToken.None);

        // Record 2 is deleted at the source; January is read again. Record 3 (February) lies outside that period.
        source.RemoveAt(1);
        SaveJsonConnection("financeiro", url, "DataInicio=2026-01-01&DataTermino=2026-01-31", options);
        JsonConnectionSyncJob.ExecuteManualRun("EMP1", "financeiro", "", null, CancellationToken.None);

        var bc = new BaseController();
        var status = ErpOfflineService.GetScheduleSyncStatuses(bc, "EMP1", "json")[JsonConnectionSyncJob.JobId("EMP1", "financeiro", "")];
        Assert.Equal("completed", status.Status);
        // The count of removed records appears in the status's CurrentEndpoint text.
        Assert.Contains("\"removed\":1", status.CurrentEndpoint);

        var stored = ErpOfflineService.ReadTable(bc, "EMP1", JsonApiConnectionReader.TableName("financeiro", ""));
        // Rateio is projected as one row per department, with columns Rateio_Nome and
        // Rateio_Valor; record 1 gives two rows.
        var rows = stored.Rows.Cast<DataRow>().Select(r => (Id: Convert.ToInt64(r["Id"]), Nome: r["Rateio_Nome"].ToString(), Valor: r["Rateio_Valor"])).ToList();
        Assert.Equal(new[] { (1L, "Vendas"), (1L, "Adm"), (3L, "Adm") }, rows.Select(r => (r.Id, r.Nome)));
        // A percentage becomes an amount: 60% of Valor 100 is 60.
        Assert.Equal(60m, Convert.ToDecimal(rows[0].Valor));
        // Supports is false for an address other than Financeiro/PesquisaDetalhada, such as the
        // sales path.
        Assert.False(JsonPeriodReconciliation.Supports(new Uri(api.Url + "vendas")));
    }

    // The dashboard's JSON object data source gets the connection's columns as its schema.
    [Fact]
    public void Dashboard_json_data_source_gets_the_connection_schema()
    {
        using var api = LocalApi.Json(SalesApi);
        _ = factory.Services;
        SaveJsonConnection("vendas_painel", api.Url + "vendas", "inicio=2026-01-01&fim=2026-01-15", SalesOptions);
        // A dashboard whose only data source is an ObjectDataSource named after the connection,
        // with no DataSchema yet.
        var document = new XDocument(new XElement("Dashboard", new XElement("DataSources",
            new XElement("ObjectDataSource", new XAttribute("Name", "vendas_painel"), new XAttribute("ComponentName", "ds1")))));

        JsonDashboardSchema.Refresh(document, new BaseController(), "EMP1", "adm");

        // Single requires that Refresh left exactly one DataSchema in the document.
        var schema = document.Descendants("DataSchema").Single().Value;
        Assert.Contains("name=\"created_at\"", schema);
        Assert.Contains("name=\"valor\"", schema);
    }

    // An ERP source configured offline reads the rows its sync stored in the local database.
    [Fact]
    public async Task Erp_offline_source_reads_the_synced_rows()
    {
        _ = factory.Services;
        var bc = new BaseController();
        var data = new DataTable();
        data.Columns.Add("id", typeof(long));
        data.Columns.Add("descricao", typeof(string));
        data.Rows.Add(10L, "Caneta");
        data.Rows.Add(11L, "Caderno");
        // The schedule is keyed on id, so a second Upsert of the same ids updates the rows instead
        // of adding them.
        var schedule = new ErpOfflineSchedule { Provider = "bling", EndpointKey = "produtos", TableName = "erp_bling_produtos", KeyColumns = new[] { "id" } };
        ErpOfflineService.Upsert(bc, "EMP1", schedule, data);
        // One description is changed and the table upserted again: the test route still counts 2
        // rows, and the reader sees the new text.
        data.Rows[1]["descricao"] = "Caderno 96 folhas";
        ErpOfflineService.Upsert(bc, "EMP1", schedule, data);

        // origem offline makes the reader use the local table named by tabelaOffline; IsOffline
        // answers false once origem is online.
        var cstring = "{\"origem\":\"offline\",\"tabelaOffline\":\"erp_bling_produtos\"}";
        var r = await PostJson(Session(), "/Conexoes/btntestar", new { nome = "bling_off", tipo = "Bling", servidor = "produtos", datasource = "data", cstring, senha = "x" });
        Assert.True(r.GetProperty("bret").GetBoolean(), r.ToString());
        Assert.Contains("2 registro(s)", r.GetProperty("cmensagem").GetString());

        var rows = ErpConnectionReader.Consultar("Bling", "EMP1", bc, "produtos", "data", cstring);
        Assert.Equal("Caderno 96 folhas", rows.Select("id=11")[0]["descricao"]);
        Assert.False(ErpConnectionReader.IsOffline("{\"origem\":\"online\",\"tabelaOffline\":\"erp_bling_produtos\"}", out _));
    }

    // The OAuth callbacks check their state before any exchange and stop with the provider's error.
    [Fact]
    public async Task Oauth_callbacks_check_state_and_errors()
    {
        var browser = factory.Browser();
        // A state naming EMP1 with no stored match is refused before any code exchange.
        var bad = await browser.GetStringAsync("/MarketingIntegrationRedirectCode?provider=bling&state=bling|x|EMP1&code=abc");
        Assert.Contains("State OAuth inválido", bad);

        // A state the login stored in the company's ini passes; the exchange then needs the client's data.
        var bc = new BaseController();
        // The state is stored ciphered with Cifra under mkt-bling-oauthstate in EMP2's config ini,
        // where the callback finds it. The TXTs directory must exist before the write.
        var state = "bling|n1|EMP2|adm|BI|ctx1";
        Directory.CreateDirectory(bc.mpath("EMP2") + "/TXTs/");
        bc.cwrite(bc.mpath("EMP2") + "/TXTs/config_EMP2.ini", "mkt-bling-oauthstate", bc.Cifra(state, ""), bc.mpath("EMP2") + "/TXTs/");
        // The state now passes, so the callback gets as far as the client credentials, which are
        // not configured.
        var exchange = await browser.GetStringAsync("/MarketingIntegrationRedirectCode?provider=bling&state=" + HttpUtility.UrlEncode(state) + "&code=abc");
        Assert.Contains("Configure o Client ID e o Client Secret", exchange);

        // A provider error in the query is shown with its code and its description.
        var onedrive = await browser.GetStringAsync("/OneDrivePersonalRedirectCode?error=access_denied&error_description=negado");
        Assert.Contains("Erro na autenticação: access_denied - negado", onedrive);

        // No session holds n2 as google_oauth_state, so the authorization is answered as expired.
        var google = await browser.GetAsync("/GoogleRedirectCode?state=" + HttpUtility.UrlEncode("n2|EMP1|adm") + "&code=abc");
        Assert.Contains("sessão de autorização expirada", await google.Content.ReadAsStringAsync());

        // A callback naming a company other than the session's is refused before any exchange.
        var sessao = TestSupport.Session(factory, ("login", "adm"), ("lempresa", "EMP1"), ("google_oauth_state", "n3"));
        Assert.Contains("não corresponde à sessão", await sessao.GetStringAsync("/GoogleRedirectCode?state=" + HttpUtility.UrlEncode("n3|EMP2|adm") + "&code=abc"));
        // A OneDrive callback for EMP2 without a matching session ends in a redirect to
        // modulos_sair instead of a page.
        var odAlheia = await browser.GetAsync("/OneDrivePersonalRedirectCode?code=abc&state=" + HttpUtility.UrlEncode("odpessoal|EMP2|adm|BI|"));
        Assert.Equal("modulos_sair?pass=default", odAlheia.Headers.Location?.ToString());
    }

    // Google tokens of a company: a login keeps the long-lived token, a valid access token is served
    // without calling Google, and after logout a new login is required.
    [Fact]
    public void Google_tokens_are_kept_per_company_and_cleared_on_logout()
    {
        _ = factory.Services;
        Assert.True(GoogleTokenService.SaveTokens("EMPG", "access-1", "refresh-1"));
        // A save without a refresh token keeps the refresh token already stored.
        Assert.True(GoogleTokenService.SaveTokens("EMPG", "access-2", null));
        Assert.Equal("refresh-1", GoogleTokenService.GetRefreshToken("EMPG"));
        GoogleTokenService.InvalidateCache("EMPG");
        // With the cache cleared, the access token comes from storage and is returned without
        // asking Google for a new one.
        Assert.Equal("access-2", GoogleTokenService.GetAccessToken("EMPG", "id", "secret", "https://x/GoogleRedirectCode"));

        GoogleTokenService.ClearTokens("EMPG");
        // After ClearTokens no token is left, so GetAccessToken throws with RequiresReauth set.
        var ex = Assert.Throws<GoogleAuthException>(() => GoogleTokenService.GetAccessToken("EMPG", "id", "secret", "https://x/GoogleRedirectCode"));
        Assert.True(ex.RequiresReauth);
        Assert.False(GoogleTokenService.HasRefreshToken("EMPG"));
        // The state is URL-encoded into the authorization address, with "|" becoming %7C.
        Assert.Contains("state=s%7CEMPG", GoogleTokenService.BuildAuthUrl("EMPG", "id", "secret", "https://x/GoogleRedirectCode", "s|EMPG"));
    }

    // The Cobli catalog lists the GET routes of its OpenAPI pages with their paging kind.
    [Fact]
    public void Cobli_catalog_reads_routes_and_paging_from_the_documentation()
    {
        // Markdown with the OpenAPI definition in a fenced json block. Its paths are one GET with
        // page and limit query parameters, one deprecated GET and one POST.
        var markdown = "# OpenAPI definition\n```json\n" + JsonSerializer.Serialize(new
        {
            paths = new Dictionary<string, object>
            {
                ["/v1/vehicles"] = new { get = new { summary = "Veículos", parameters = new[] { new { name = "page", @in = "query" }, new { name = "limit", @in = "query" } } } },
                ["/v1/old"] = new { get = new { summary = "Antigo", deprecated = true } },
                ["/v1/drivers"] = new { post = new { summary = "Criar" } }
            }
        }) + "\n```\n";
        // Only the vehicles route qualifies: the deprecated and non-GET routes are left out, and
        // the resource loses its leading slash.
        var endpoint = Assert.Single(CobliEndpointCatalog.Parse(markdown));
        Assert.Equal(("v1/vehicles", "page-limit"), (endpoint.Resource, endpoint.PaginationKind));
    }

    // A Cobli answer on a day-first server keeps its ISO dates, and a field that is a number in one
    // row and text in another is read as text.
    [Fact]
    public void Cobli_answer_becomes_a_table()
    {
        var cultura = System.Globalization.CultureInfo.CurrentCulture;
        // A day-first culture checks that ISO dates are not read through the current culture;
        // finally restores it for later tests on this thread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        try
        {
            // ToDataTable is private and static, so it is reached by reflection. The input has a
            // number and a text in codigo, and no created_at in the second row.
            var tabela = (DataTable)typeof(MarketingIntegrationApiService).GetMethod("ToDataTable", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(null, [Newtonsoft.Json.Linq.JToken.Parse("[{\"codigo\":1,\"created_at\":\"2024-05-01T10:00:00Z\"},{\"codigo\":\"A-2\"}]"), true])!;
            // The UTC timestamp keeps its clock time, 10:00, as a DateTime.
            Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), tabela.Rows[0]["created_at"]);
            // codigo is text in one row, so the column is text and the second row keeps "A-2".
            Assert.Equal("A-2", tabela.Rows[1]["codigo"]);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = cultura; }
    }
}
