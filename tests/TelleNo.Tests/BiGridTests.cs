/*
 * Checks the BI grids, the BI_js pivot, the DevExtreme pivot routes, the data dictionary and the
 * editing screen against a fresh module built per test from five sales rows. Results are read both
 * from the JSON answers and straight from the program's SQLite files (Aplicativos.db,
 * CenariosBI.db, DicionarioBI.db, Config.db). Worked numbers used throughout: valor sums to 270,
 * with Sul at 170 (100+50+20) and Norte at 100 (30+70), and qtd sums to 15. Logins other than the
 * administrator's show which routes are limited to administrators.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// BI grids, the BI_js pivot, the DevExtreme pivot data, the data dictionary and the editing screen,
/// through HTTP against the started program. The HTTP login stops at the licence check, so each test
/// opens its browser context the way the program's own jobs do (a context bound to a browser cookie,
/// holding login, company and module), then calls the routes with that cookie and X-Ctx.
/// </summary>
[Collection("app")]
public class BiGridTests
{
    private readonly AppFactory factory;
    /// <summary>
    /// Every module here belongs to this company, and the SQL checks filter by module to keep tests
    /// apart.
    /// </summary>
    private const string Empresa = "emp1";

    public BiGridTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>
    /// A module of company emp1 whose query (intranet/MOD/query.memo) reads a SQLite connection
    /// holding sales rows: regiao, produto, ano, valor, qtd.
    /// </summary>
    private static string Module() =>
        BiModule(Empresa, "create table vendas (codigo integer primary key, regiao text, produto text, ano integer, valor real, qtd integer);" +
            "insert into vendas values (1,'Sul','A',2023,100,1),(2,'Sul','B',2024,50,2),(3,'Norte','A',2023,30,3),(4,'Norte','A',2024,70,4),(5,'Sul','A',2024,20,5);",
            "select codigo, regiao, produto, ano, valor, qtd from vendas");

    /// <summary>A browser with a context of its own (login, company, module), as after a login.</summary>
    private HttpClient Session(string modulo, string login = "adm", string adm = "") =>
        TestSupport.Session(factory, ("login", login), ("lempresa", Empresa), ("modulo", modulo), ("cenario", "padrao"), ("adm", adm));

    /// <summary>
    /// Posts any object as JSON. Tests read its status code or pass the answer to Json.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string url, object body) => client.PostAsJsonAsync(url, body);

    /// <summary>
    /// A period in dd/MM/yyyy that covers both sales years, so every row falls inside it.
    /// </summary>
    private static string UserData(string modulo) => JsonSerializer.Serialize(new { modulo, dt1 = "01/01/2023", dt2 = "31/12/2024" });

    [Fact]
    public async Task Pivot_query_aggregates_rows_columns_and_totals()
    {
        string modulo = Module();
        var client = Session(modulo);
        // Rows by regiao and columns by ano, with two values: the sum of valor and a calculated
        // ratio whose formula is worked out over summed fields.
        var result = await Json(await client.PostAsJsonAsync("/api/PivotGridDataBI_js/QueryBI_js", new
        {
            Rows = new[] { new { Field = "regiao" } },
            Columns = new[] { new { Field = "ano" } },
            Values = new object[]
            {
                new { Field = "valor", Aggregation = "sum" },
                new { Field = "media", Kind = "calculated", Formula = "valor / qtd", Aggregation = "sum" }
            },
            UserData = UserData(modulo)
        }));
        var rows = result.GetProperty("Rows");
        // Row labels are sorted, and the last row with an empty label is the grand total.
        Assert.Equal(new[] { "Norte", "Sul", "" }, rows.EnumerateArray().Select(r => r.GetProperty("Label").GetString()));
        Assert.Equal(new[] { "2023", "2024" }, result.GetProperty("ColumnPaths").EnumerateArray().Select(c => c.GetProperty("Labels")[0].GetString()));
        var sul = rows[1].GetProperty("Values");
        // Keys read v_<column>_<value>: v_0_0 is Sul in 2023 with valor 100, and v_1_0 is Sul in
        // 2024 with 50+20=70.
        Assert.Equal(100m, sul.GetProperty("v_0_0").GetDecimal());
        Assert.Equal(70m, sul.GetProperty("v_1_0").GetDecimal());
        Assert.Equal(170m, sul.GetProperty("total_0").GetDecimal());
        // The calculated total is Sul's summed valor over its summed qtd, 170 / (1+2+5), not a sum
        // of per-row ratios.
        Assert.Equal(170m / 8m, sul.GetProperty("total_1").GetDecimal(), 6); // ratio of sums
        Assert.Equal(270m, rows[2].GetProperty("Values").GetProperty("total_0").GetDecimal());
        // All five rows fall inside the period.
        Assert.Equal(5, result.GetProperty("FilteredRows").GetInt32());

        // Expanding a node keeps percentages of the grand total, without a grand-total row of its own.
        var children = (await Json(await client.PostAsJsonAsync("/api/PivotGridDataBI_js/QueryBI_js", new
        {
            Rows = new[] { new { Field = "regiao" }, new { Field = "produto" } },
            Columns = new[] { new { Field = "ano" } },
            Values = new[] { new { Field = "valor", Aggregation = "sum", Variation = "percentOfGrandTotal" } },
            ParentPath = new[] { "Sul" },
            UserData = UserData(modulo)
        }))).GetProperty("Rows");
        // ParentPath opens Sul's products. A counts 100+20=120 and is shown as 120/270, with its
        // 2023 cell at 100/270.
        Assert.Equal(new[] { "A", "B" }, children.EnumerateArray().Select(r => r.GetProperty("Label").GetString()));
        Assert.Equal(120m / 270m, children[0].GetProperty("Values").GetProperty("total_0").GetDecimal(), 6);
        Assert.Equal(100m / 270m, children[0].GetProperty("Values").GetProperty("v_0_0").GetDecimal(), 6);

        // A module with no date format reads its periods as text: #dtl1#/#dtl2# become the first and last day of the months.
        string periodo = BiModule(Empresa, "create table vendas (codigo integer primary key, valor real); insert into vendas values (1, 10);", "select codigo, valor, '#dtl1#' as inicio, '#dtl2#' as fim from vendas");
        // The period is sent as months in yyyyMM text, and the markers in the query resolve to the
        // first and last day of those months.
        var porPeriodo = await Json(await Session(periodo).PostAsJsonAsync("/api/PivotGridDataBI_js/QueryBI_js", new
        {
            Rows = new[] { new { Field = "inicio" } }, Columns = new[] { new { Field = "fim" } },
            Values = new[] { new { Field = "valor", Aggregation = "sum" } }, UserData = JsonSerializer.Serialize(new { modulo = periodo, dt1 = "202401", dt2 = "202412" })
        }));
        Assert.Equal("01/01/2024", porPeriodo.GetProperty("Rows")[0].GetProperty("Label").GetString());
        Assert.Equal("31/12/2024", porPeriodo.GetProperty("ColumnPaths")[0].GetProperty("Labels")[0].GetString());
    }

    [Fact]
    public async Task Bi_grid_opens_layout_scenarios_and_subtotal_toggle()
    {
        string modulo = Module();
        var client = Session(modulo);
        // The request carries Sec-Fetch-Dest: document, as a browser page navigation would, and
        // the page's title and data-modulo come from the module.
        var page = new HttpRequestMessage(HttpMethod.Get, "/DefaultBIV8");
        page.Headers.Add("Sec-Fetch-Dest", "document");
        string html = await (await client.SendAsync(page)).Content.ReadAsStringAsync();
        Assert.Contains("<title>Vendas</title>", html);
        Assert.Contains("data-modulo=\"" + modulo + "\"", html);

        // The layout flags are stored as .NET booleans and read back as True|False|12.
        var layout = await Json(await Post(client, "/Default/btnsalvarlayout", new { mostrarncampos = true, totlinha = false, bifontsize = "12", zero = "nao" }));
        Assert.True(layout.GetProperty("success").GetBoolean());
        Assert.Equal("True|False|12", Scalar("Aplicativos.db", $"select mostrarncampos||'|'||totlinha||'|'||bifontsize from aplicativos where modulo='{modulo}'"));

        // The second creation of the same scenario name is refused with a message.
        Assert.True((await Json(await Post(client, "/Default/criar", new { cenario = "mensal" }))).GetProperty("success").GetBoolean());
        var again = await Json(await Post(client, "/Default/criar", new { cenario = "mensal" }));
        Assert.Equal("Cenário já existe!", again.GetProperty("message").GetString());
        // Opening padrao makes it the active scenario, which the list below reports.
        Assert.True((await Json(await Post(client, "/Default/abrir", new { cenario = "padrao" }))).GetProperty("status").GetBoolean());
        var list = await Json(await Post(client, "/api/PivotGridDataBI_js/ListScenariosBI_js", new { }));
        Assert.Equal(new[] { "padrao", "mensal" }, list.GetProperty("scenarios").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal("padrao", list.GetProperty("active").GetString());
        // padrao cannot be deleted, while mensal can, and its row is then gone from CenariosBI.db.
        Assert.False((await Json(await Post(client, "/Default/deletar", new { cenario = "padrao" }))).GetProperty("success").GetBoolean());
        Assert.True((await Json(await Post(client, "/Default/deletar", new { cenario = "mensal" }))).GetProperty("success").GetBoolean());
        Assert.Equal(0L, Scalar("CenariosBI.db", $"select count(*) from cenarios where modulo='{modulo}' and cenario='mensal'"));

        // The dictionary row is inserted directly so the toggle has a field to change.
        Exec("DicionarioBI.db", "insert into dicionario (empresa, modulo, campo, amigavel, visivel) values ('emp1', @m, 'valor', 'valor', 'S')", ("@m", modulo));
        // Turning subtotals off (ativo false) stores naomostrartotais as "true". A request without
        // ativo is refused with 400.
        var toggle = await Json(await Post(client, "/Default/AlternarSubtotalCampo", new { campo = "valor", ativo = false }));
        Assert.True(toggle.GetProperty("Retorno").GetBoolean());
        Assert.Equal("true", Scalar("DicionarioBI.db", $"select naomostrartotais from dicionario where modulo='{modulo}'"));
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/Default/AlternarSubtotalCampo", new { campo = "valor" })).StatusCode);
    }

    // A scenario named like another user's private one, differing only in case, is refused and shows nothing of it.
    [Fact]
    public async Task A_scenario_differing_only_in_case_from_another_users_private_one_is_refused()
    {
        string modulo = Module();
        var joao = Session(modulo, "joao");
        // This login creates "mensal" and saves a state without IsPublic, which keeps the scenario
        // private.
        Assert.Equal(HttpStatusCode.OK, (await Post(joao, "/api/PivotGridDataBI_js/CreateScenarioBI_js", new { Name = "mensal" })).StatusCode);
        Assert.True((await Json(await Post(joao, "/api/PivotGridDataBI_js/SaveStateBI_js", new { State = "{\"joao\":1}" }))).GetProperty("ok").GetBoolean());

        var maria = Session(modulo, "maria");
        // Another login asking for "Mensal" is answered 409, the /Default/criar route refuses it
        // too, and loading it returns an empty state rather than the first login's state.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(maria, "/api/PivotGridDataBI_js/CreateScenarioBI_js", new { Name = "Mensal" })).StatusCode);
        Assert.False((await Json(await Post(maria, "/Default/criar", new { cenario = "Mensal" }))).GetProperty("success").GetBoolean());
        Assert.Equal("", (await Json(await Post(maria, "/api/PivotGridDataBI_js/LoadStateBI_js", new { Name = "Mensal" }))).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Logo_and_slide_uploads_are_saved()
    {
        string modulo = Module();
        // The logo (3 bytes) and the slide (2 bytes) go in the fields clogo and
        // inputslideoneslideone, and their stored lengths are read back as 3|2.
        var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "clogo", "logo.png" }, { new ByteArrayContent(new byte[] { 4, 5 }), "inputslideoneslideone", "slide.png" } };
        var r = await Session(modulo).PostAsync("/Default/UploadLogo?modulo=" + modulo, form);
        Assert.True((await Json(r)).GetProperty("success").GetBoolean());
        Assert.Equal("3|2", Scalar("Aplicativos.db", $"select length(imagelogo)||'|'||length(slideOne) from aplicativos where modulo='{modulo}'"));

        string outra = Name("emp");
        // Another company gets a row with the same module name, as the target of the merge
        // attempt.
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo) values (@e, @m)", ("@e", outra), ("@m", modulo));
        var merge = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 6 }), "clogo", "logo.png" } };
        // A login that is not an administrator asking to merge into the other company is refused,
        // and that company's logo stays empty.
        Assert.False((await Json(await Session(modulo, "joao").PostAsync("/Default/UploadLogo?ymerge=true&empresa=" + outra + "&modulo=" + modulo, merge))).GetProperty("success").GetBoolean());
        Assert.Equal(0L, Scalar("Aplicativos.db", "select count(*) from aplicativos where empresa=@e and imagelogo is not null", ("@e", outra)));
    }

    [Fact]
    public async Task Pivot_state_and_calculated_rows_and_conditional_rules()
    {
        string modulo = Module();
        var client = Session(modulo);
        // A public state saved with no scenario name is returned unchanged by a load with no name.
        Assert.True((await Json(await Post(client, "/api/PivotGridDataBI_js/SaveStateBI_js", new { State = "{\"rows\":[\"regiao\"]}", IsPublic = true }))).GetProperty("ok").GetBoolean());
        var state = await Json(await Post(client, "/api/PivotGridDataBI_js/LoadStateBI_js", new { }));
        Assert.Equal("{\"rows\":[\"regiao\"]}", state.GetProperty("state").GetString());

        // Names in braces refer to row labels of the field, so this row is Sul minus Norte,
        // 170-100=70. An empty InsertBefore places it after the real rows.
        var saved = await Json(await Post(client, "/api/PivotGridDataBI_js/SaveCalculatedRowBI_js",
            new { Field = "regiao", Description = "Sul menos Norte", Formula = "{Sul} - {Norte}", InsertBefore = "" }));
        Assert.True(saved.GetProperty("ok").GetBoolean());
        // The conditional rule is inserted directly. FieldsBI_js then exposes it on the field with
        // its background colour.
        Exec("DicionarioBI.db", "insert into FormatacaoCondicional (empresa, modulo, campo, condicao, valor1, celula, backcolor) values ('emp1', @m, 'valor', 'maior', '50', 'on', '#ff0000')", ("@m", modulo));

        var fields = await Json(await Post(client, "/api/PivotGridDataBI_js/FieldsBI_js", new { UserData = UserData(modulo) }));
        var valor = fields.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("Name").GetString() == "valor");
        Assert.Equal("number", valor.GetProperty("Type").GetString());
        Assert.Equal("#ff0000", valor.GetProperty("ConditionalRules")[0].GetProperty("BackgroundColor").GetString());

        var result = await Json(await Post(client, "/api/PivotGridDataBI_js/QueryBI_js", new
        {
            Rows = new[] { new { Field = "regiao", SortOrder = "desc" } },
            Values = new[] { new { Field = "valor", Aggregation = "sum" } },
            UserData = UserData(modulo)
        }));
        var rows = result.GetProperty("Rows").EnumerateArray().ToList();
        // Descending order puts Sul before Norte, then comes the calculated row, and the grand
        // total is last.
        Assert.Equal(new[] { "Sul", "Norte", "Sul menos Norte", "" }, rows.Select(r => r.GetProperty("Label").GetString()));
        Assert.Equal(70m, rows[2].GetProperty("Values").GetProperty("total_0").GetDecimal());
    }

    [Fact]
    public async Task Pivot_csv_export_and_devextreme_grouped_load()
    {
        string modulo = Module();
        var client = Session(modulo);
        // DevExtreme load options: group by regiao collapsed, with the sum of valor both as the
        // total summary and as each group's summary.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["group"] = "[{\"selector\":\"regiao\",\"isExpanded\":false}]",
            ["totalSummary"] = "[{\"selector\":\"valor\",\"summaryType\":\"sum\"}]",
            ["groupSummary"] = "[{\"selector\":\"valor\",\"summaryType\":\"sum\"}]",
            ["userData"] = UserData(modulo)
        });
        var grouped = await Json(await client.PostAsync("/api/PivotGridData/Get", form));
        // The total summary is 270, and the groups carry Sul's 170 and Norte's 100.
        Assert.Equal(270m, grouped.GetProperty("summary")[0].GetDecimal());
        var groups = grouped.GetProperty("data").EnumerateArray().ToDictionary(g => g.GetProperty("key").GetString(), g => g.GetProperty("summary")[0].GetDecimal());
        Assert.Equal(170m, groups["Sul"]);
        Assert.Equal(100m, groups["Norte"]);
        // The line-count route reports the module's five rows.
        Assert.Equal(5, (await Json(await client.GetAsync("/api/PivotGridData/TotalLinhasAntigo"))).GetProperty("total_lines").GetInt32());

        // ano sits in the columns filtered to 2024. regiao and valor carry captions used as CSV
        // headers, while ano, which has no caption, uses its field name.
        var state = "{\"fields\":[{\"dataField\":\"regiao\",\"area\":\"row\",\"areaIndex\":0,\"caption\":\"Região\"}," +
            "{\"dataField\":\"ano\",\"area\":\"column\",\"areaIndex\":0,\"filterValues\":[2024]}," +
            "{\"dataField\":\"valor\",\"area\":\"data\",\"summaryType\":\"sum\",\"caption\":\"Valor\"}]}";
        var csv = await client.PostAsJsonAsync("/api/PivotGridData/ExportCsv", new { State = state, UserData = UserData(modulo), FileName = "vendas" });
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // The byte-order mark is trimmed before splitting. Text cells are quoted and numbers are
        // not: Norte 2024 is 70 and Sul 2024 is 50+20=70.
        var lines = (await csv.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal(new[] { "\"Região\";\"ano\";\"Valor\"", "\"Norte\";\"2024\";70", "\"Sul\";\"2024\";70" }, lines);
    }

    // The DevExtreme load applies its filter (conditions joined by "and") before grouping.
    [Fact]
    public async Task Devextreme_load_groups_only_the_filtered_rows()
    {
        string modulo = Module();
        // ano = 2024 together with produto starting with a lowercase "a" keeps Norte A (70) and
        // Sul A (20). Sul B is left out, and "A" still matches "a".
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["group"] = "[{\"selector\":\"regiao\",\"isExpanded\":false}]",
            ["groupSummary"] = "[{\"selector\":\"valor\",\"summaryType\":\"sum\"}]",
            ["filter"] = "[[\"ano\",\"=\",2024],\"and\",[\"produto\",\"startswith\",\"a\"]]",
            ["userData"] = UserData(modulo)
        });
        var grouped = await Json(await Session(modulo).PostAsync("/api/PivotGridData/Get", form));
        var groups = grouped.GetProperty("data").EnumerateArray().ToDictionary(g => g.GetProperty("key").GetString(), g => g.GetProperty("summary")[0].GetDecimal());
        Assert.Equal(70m, groups["Norte"]);
        Assert.Equal(20m, groups["Sul"]);
    }

    [Fact]
    public async Task Dictionary_lists_saves_and_reads_back_descriptions()
    {
        string modulo = Module();
        var client = Session(modulo);
        // Building the dictionary writes one row per field, and the expected list holds "id"
        // besides the query's six columns.
        Assert.True((await Json(await Post(client, "/DicionarioBI/monta_dic?i=x", new { }))).GetProperty("status").GetBoolean());
        Assert.Equal("ano,codigo,id,produto,qtd,regiao,valor", Scalar("DicionarioBI.db", $"select group_concat(campo) from (select campo from dicionario where modulo='{modulo}' order by campo)"));

        // Setting cpercentuais to runningTotal adds a running-total field named
        // valor_RunningTotal, whose caption gets "(Acumulado)" after the friendly name.
        var saved = await Json(await Post(client, "/DicionarioBI/btnsalvar", new
        {
            Linhas = new[] { new { Campo = "valor", Amigavel = "Valor vendido", Visivel = "S", Formato = "Monetário", cpercentuais = "runningTotal" } }
        }));
        Assert.True(saved.GetProperty("success").GetBoolean());
        var fields = await Json(await Post(client, "/api/PivotGridDataBI_js/FieldsBI_js", new { UserData = UserData(modulo) }));
        var names = fields.GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("Name").GetString(), f => f.GetProperty("Caption").GetString());
        Assert.Equal("Valor vendido", names["valor"]);
        Assert.Equal("Valor vendido (Acumulado)", names["valor_RunningTotal"]);

        // The calculated field is saved under the name Ticket, which a query formula can then use
        // as [Ticket].
        Assert.Equal("Inserido!", (await Json(await Post(client, "/DicionarioBI/alterarc", new { cenario = "ticket", formula = "valor / qtd", amigavel = "Ticket" }))).GetProperty("message").GetString());
        var query = await Json(await Post(client, "/api/PivotGridDataBI_js/QueryBI_js", new
        {
            Values = new[] { new { Field = "ticket", Kind = "calculated", Formula = "[Ticket] * 2" } },
            UserData = UserData(modulo)
        }));
        // With no Rows, the only row is the grand total at index 0.
        Assert.Equal(36m, query.GetProperty("Rows")[0].GetProperty("Values").GetProperty("total_0").GetDecimal()); // (270 / 15) * 2

        // A save with no lines is refused.
        var empty = await Json(await Post(client, "/DicionarioBI/btnsalvar", new { }));
        Assert.False(empty.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Editing_screen_saves_settings_and_rows()
    {
        string modulo = Module();
        var client = Session(modulo);
        // Fields are joined by "||" and values by "$$", and the decimal comma in 123,5 is stored
        // as 123.5. The row with key codigo 1 is updated in the module's own vendas file.
        var edit = await Json(await Post(client, "/Edicao/btnsalvar", new
        {
            chave = "codigo", btsql = "vendas", campos = "codigo||regiao||produto||ano||valor||qtd", dados = "1$$Leste$$A$$2023$$123,5$$1"
        }));
        Assert.True(edit.GetProperty("success").GetBoolean(), edit.ToString());
        Assert.Equal(123.5, Convert.ToDouble(Scalar(Path.Combine(AppFactory.DataDir, modulo + "_vendas.db"), "select valor from vendas where codigo=1")));
        // Sixteen "$$"-separated settings. The friendly name, type, table, key and order are read
        // back as ordem, btsql and chave.
        string config = string.Join("$$", new[] { "Vendas 2", "sqlite", "", "", "vendas", "codigo", "", "", "1", "", "", "", "", "", "", "" });
        Assert.True((await Json(await Post(client, "/Edicao/btnsalvarconfig", new { dados = config, chave = "codigo" }))).GetProperty("success").GetBoolean());
        Assert.Equal("1|vendas|codigo", Scalar("Aplicativos.db", $"select ordem||'|'||btsql||'|'||chave from aplicativos where modulo='{modulo}'"));

        // A table other than the configured one is refused with a message.
        var wrong = await Json(await Post(client, "/Edicao/btnsalvar", new { chave = "codigo", btsql = "outra", campos = "codigo", dados = "1" }));
        Assert.Equal("Tabela inválida!", wrong.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Pivot_rules_refuse_bad_requests()
    {
        string modulo = Module();
        var admin = Session(modulo);
        // padrao is refused as a new scenario name, and so is a name holding a semicolon.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(admin, "/api/PivotGridDataBI_js/CreateScenarioBI_js", new { Name = "padrao" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(admin, "/api/PivotGridDataBI_js/CreateScenarioBI_js", new { Name = "a;drop" })).StatusCode);
        // A calculated row whose formula refers to its own description is refused with 400.
        var selfReference = await Post(admin, "/api/PivotGridDataBI_js/SaveCalculatedRowBI_js", new { Field = "regiao", Description = "X", Formula = "{X} + {Sul}" });
        Assert.Equal(HttpStatusCode.BadRequest, selfReference.StatusCode);
        // An unknown field is refused, and so is a ParentPath as long as the Rows list, which
        // leaves no level to expand.
        var missing = await Post(admin, "/api/PivotGridDataBI_js/QueryBI_js", new { Rows = new[] { new { Field = "naoexiste" } }, UserData = UserData(modulo) });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var deep = await Post(admin, "/api/PivotGridDataBI_js/QueryBI_js", new { Rows = new[] { new { Field = "regiao" } }, ParentPath = new[] { "Sul" }, UserData = UserData(modulo) });
        Assert.Equal(HttpStatusCode.BadRequest, deep.StatusCode);

        var user = Session(modulo, "joao");
        var forbidden = await Post(user, "/api/PivotGridDataBI_js/CalculatedRowsBI_js", new { });
        Assert.Equal(HttpStatusCode.Found, forbidden.StatusCode); // Forbid() under the cookie scheme
        Assert.Contains("AccessDenied", forbidden.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Bi_js_settings_are_saved_and_loaded_back_by_administrators_only()
    {
        string modulo = Module();
        // adm is left empty, so administrator rights come from the login alone.
        var admin = Session(modulo, "master");
        var saved = await Json(await Post(admin, "/DefaultBI_js/SaveVisibilityConfigurationBI_js", new { HideChart = true, HideLogo = true }));
        // HideChart sets ngrafico, HideLogo sets cabec, and borda stays false.
        Assert.Equal("true|true|false", Scalar("Aplicativos.db", $"select ngrafico||'|'||cabec||'|'||borda from aplicativos where modulo='{modulo}'"));
        var config = await Json(await Post(admin, "/DefaultBI_js/LoadConfigurationBI_js", new { }));
        Assert.True(config.GetProperty("visibility").GetProperty("hideChart").GetBoolean());
        // friendlyName is the module's friendly name.
        Assert.Equal("Vendas", config.GetProperty("experience").GetProperty("friendlyName").GetString());

        var user = Session(modulo, "joao");
        // A login without rights is redirected with 302, and the stored value stays unchanged.
        Assert.Equal(HttpStatusCode.Found, (await Post(user, "/DefaultBI_js/SaveVisibilityConfigurationBI_js", new { HideChart = false })).StatusCode);
        Assert.Equal("true", Scalar("Aplicativos.db", $"select ngrafico from aplicativos where modulo='{modulo}'"));
    }

    [Fact]
    public async Task Applying_filters_drops_the_cached_pivot_data()
    {
        string modulo = Module();
        var client = Session(modulo);
        // The same query object is sent each time, so the second answer can come from the cache.
        var query = new { Rows = new[] { new { Field = "regiao" } }, Values = new[] { new { Field = "qtd", Aggregation = "count" } }, UserData = UserData(modulo) };
        Assert.False((await Json(await Post(client, "/api/PivotGridDataBI_js/QueryBI_js", query))).GetProperty("FromCache").GetBoolean());
        Assert.True((await Json(await Post(client, "/api/PivotGridDataBI_js/QueryBI_js", query))).GetProperty("FromCache").GetBoolean());
        // Applying filters stores the period and clears the module's cached pivot data.
        Assert.True((await Json(await Post(client, "/Default/aplicar", new { tfiltro = "Sul", dt1 = "01/01/2024", dt2 = "31/12/2024", pick1 = "01/01/2024", pick2 = "31/12/2024" }))).GetProperty("status").GetBoolean());
        var after = await Json(await Post(client, "/api/PivotGridDataBI_js/QueryBI_js", query));
        Assert.False(after.GetProperty("FromCache").GetBoolean());
        // The grand-total row (index 2, after Norte and Sul) still counts all five rows.
        Assert.Equal(5L, after.GetProperty("Rows")[2].GetProperty("Values").GetProperty("total_0").GetInt64());
        // The applied start of the period is stored in Config.db under a key built from the module
        // name.
        Assert.Equal("01/01/2024", Scalar("Config.db", $"select value from config where key='_{modulo}_dt1'"));
    }
}
