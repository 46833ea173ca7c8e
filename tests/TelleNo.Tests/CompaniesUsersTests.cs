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
/// Companies, users, profiles, groups, applications, scheduling, administration and help, through
/// the started program. A session is made as the login makes it (context values bound to this
/// browser's cookie), and the requests carry it as a browser tab does (X-Ctx and the cookie).
/// </summary>
[Collection("app")]
public class CompaniesUsersTests
{
    private readonly AppFactory factory;

    public CompaniesUsersTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>A browser logged in with the given session values.</summary>
    private HttpClient LoggedIn(params (string key, string value)[] values)
    {
        using var scope = factory.Services.CreateScope();
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        string ctx = Guid.NewGuid().ToString("N");
        http.Items["ctx"] = ctx;
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = http;
        ContextManager.SetValue("ctx", ctx);
        foreach (var (key, value) in values)
            ContextManager.SetValue(key, value);
        accessor.HttpContext = null;
        string cookie = http.Response.Headers.SetCookie.ToString().Split(';')[0];
        var client = factory.Browser();
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        client.DefaultRequestHeaders.Add("Cookie", cookie);
        return client;
    }

    /// <summary>
    /// A controller of the started program on a request of its own with the given session, as MVC
    /// makes it; for screens, which stop at the licence check (no licence file here) over HTTP.
    /// </summary>
    private T Screen<T>(string query, params (string key, string value)[] values) where T : Microsoft.AspNetCore.Mvc.Controller
    {
        var services = factory.Services.CreateScope().ServiceProvider;
        var http = new DefaultHttpContext { RequestServices = services };
        http.Request.Method = "GET";
        http.Request.QueryString = new QueryString(query);
        http.Items["ctx"] = Guid.NewGuid().ToString("N");
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        foreach (var (key, value) in values)
            ContextManager.SetValue(key, value);
        var c = services.GetRequiredService<T>();
        c.ControllerContext = new Microsoft.AspNetCore.Mvc.ControllerContext(new Microsoft.AspNetCore.Mvc.ActionContext(http, new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        return c;
    }

    private T AdminScreen<T>(string empresa = "", string query = "") where T : Microsoft.AspNetCore.Mvc.Controller =>
        Screen<T>(query, ("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"));

    private HttpClient Admin(string empresa = "") =>
        LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"));

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    private static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    private static object Scalar(string db, string sql)
    {
        using var con = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    [Fact]
    public async Task Companies_are_created_listed_edited_and_deleted()
    {
        var client = Admin();
        string empresa = Name("emp");
        var created = await Json(await client.PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = empresa, qtdusuarios = "5", modulos_aut = "" }));
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        Assert.True(Directory.Exists(Path.Combine(AppFactory.WorkDir, empresa, "intranet")));

        var list = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<EmpresasController>().Listar(""));
        Assert.Contains(((System.Data.DataTable)list.ViewData["TableData"]).Rows.Cast<System.Data.DataRow>(), r => (string)r["Empresa"] == empresa);

        var edited = await Json(await client.PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = empresa, qtdusuarios = "9", modulos_aut = "" }));
        Assert.Equal("Salvo com sucesso!", edited.GetProperty("erromsg").GetString());
        Assert.Equal("9", Scalar("Empresas.db", $"select qtdusuarios from empresas where empresa='{empresa}'"));

        var deleted = await Json(await client.PostAsJsonAsync("/Empresas/fexcluir", new { Nome = empresa }));
        Assert.True(deleted.GetProperty("Sucess").GetBoolean(), deleted.ToString());
        Assert.Null(Scalar("Empresas.db", $"select empresa from empresas where empresa='{empresa}'"));
    }
}
