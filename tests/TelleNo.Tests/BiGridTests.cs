using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;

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
    private const string Empresa = "emp1";

    public BiGridTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    private static void Sql(string db, string sql, params (string, object)[] args)
    {
        using var con = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    private static object Scalar(string db, string sql)
    {
        using var con = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// A module of company emp1 whose query (intranet/MOD/query.memo) reads a SQLite connection
    /// holding sales rows: regiao, produto, ano, valor, qtd.
    /// </summary>
    private static string Module()
    {
        string modulo = "m" + Guid.NewGuid().ToString("N")[..8];
        string source = Path.Combine(AppFactory.DataDir, modulo + "_vendas.db");
        using (var con = new SqliteConnection("Data Source=" + source))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "create table vendas (id integer, regiao text, produto text, ano integer, valor real, qtd integer);" +
                "insert into vendas values (1,'Sul','A',2023,100,1),(2,'Sul','B',2024,50,2),(3,'Norte','A',2023,30,3),(4,'Norte','A',2024,70,4),(5,'Sul','A',2024,20,5);";
            cmd.ExecuteNonQuery();
        }
        string pasta = Path.Combine(AppFactory.WorkDir, Empresa, "intranet", modulo);
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "query.memo"), "select id, regiao, produto, ano, valor, qtd from vendas");
        Sql("Aplicativos.db", "insert into aplicativos (empresa, modulo, amigavel, tipoconexao, tconexao) values (@e, @m, 'Vendas', 'sqlite', @c)",
            ("@e", Empresa), ("@m", modulo), ("@c", new BaseController().clsCrypto("Data Source=" + source, true)));
        return modulo;
    }

    /// <summary>A browser with a context of its own (login, company, module), as after a login.</summary>
    private HttpClient Session(string modulo, string login = "adm")
    {
        var services = factory.Services.CreateScope().ServiceProvider;
        var accessor = services.GetRequiredService<IHttpContextAccessor>();
        var http = new DefaultHttpContext { RequestServices = services };
        string ctx = Guid.NewGuid().ToString("N");
        http.Items["ctx"] = ctx;
        accessor.HttpContext = http;
        ContextManager.SetValue("login", login);
        ContextManager.SetValue("lempresa", Empresa);
        ContextManager.SetValue("modulo", modulo);
        ContextManager.SetValue("cenario", "padrao");
        accessor.HttpContext = null;
        string cookie = http.Response.Headers.SetCookie.ToString().Split(';')[0];
        var client = factory.Browser();
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        client.DefaultRequestHeaders.Add("Cookie", cookie);
        return client;
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    private static string UserData(string modulo) => JsonSerializer.Serialize(new { modulo, dt1 = "01/01/2023", dt2 = "31/12/2024" });

    [Fact]
    public async Task Pivot_query_aggregates_rows_columns_and_totals()
    {
        string modulo = Module();
        var client = Session(modulo);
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
        Assert.Equal(new[] { "Norte", "Sul", "" }, rows.EnumerateArray().Select(r => r.GetProperty("Label").GetString()));
        Assert.Equal(new[] { "2023", "2024" }, result.GetProperty("ColumnPaths").EnumerateArray().Select(c => c.GetProperty("Labels")[0].GetString()));
        var sul = rows[1].GetProperty("Values");
        Assert.Equal(100m, sul.GetProperty("v_0_0").GetDecimal());
        Assert.Equal(70m, sul.GetProperty("v_1_0").GetDecimal());
        Assert.Equal(170m, sul.GetProperty("total_0").GetDecimal());
        Assert.Equal(170m / 8m, sul.GetProperty("total_1").GetDecimal(), 6); // ratio of sums
        Assert.Equal(270m, rows[2].GetProperty("Values").GetProperty("total_0").GetDecimal());
        Assert.Equal(5, result.GetProperty("FilteredRows").GetInt32());
    }
}
