using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Xunit;

namespace TelleNo.Tests;

/// <summary>Connections, settings, ETL and offline dashboards (issue 10).</summary>
[Collection("app")]
public class ConnectionsTests
{
    readonly AppFactory factory;
    public ConnectionsTests(AppFactory factory) => this.factory = factory;

    /// <summary>
    /// A browser with a logged-in context: the context is made the way the program's own jobs
    /// make one (a request scope given to ContextManager), bound to this browser's cookie.
    /// </summary>
    HttpClient Session(string empresa = "EMP1", string login = "adm")
    {
        var client = factory.Browser();
        string ctx = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
        var accessor = factory.Services.GetRequiredService<IHttpContextAccessor>();
        var http = new DefaultHttpContext { Items = { ["ctx"] = ctx } };
        http.Request.Headers.Cookie = BoundContextStore.CookieName + "=" + secret;
        var previous = accessor.HttpContext;
        accessor.HttpContext = http;
        ContextManager.SetValue("login", login);
        ContextManager.SetValue("adm", "sim");
        ContextManager.SetValue("lempresa", empresa);
        ContextManager.SetValue("modulo", "BI");
        accessor.HttpContext = previous;
        client.DefaultRequestHeaders.Add("Cookie", BoundContextStore.CookieName + "=" + secret);
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        return client;
    }

    static async Task<JsonElement> Post(HttpClient c, string url, object body)
    {
        var r = await c.PostAsJsonAsync(url, body);
        Assert.True(r.IsSuccessStatusCode, url + " → " + (int)r.StatusCode + " " + await r.Content.ReadAsStringAsync());
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    static string NewSqlite(string sql)
    {
        string file = Path.Combine(AppFactory.DataDir, "src_" + Guid.NewGuid().ToString("N") + ".db");
        using var cn = new SqliteConnection("Data Source=" + file);
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        return file;
    }

    // Job 1: create, list, edit, test and delete a connection.
    [Fact]
    public async Task Connection_is_created_listed_tested_and_deleted()
    {
        factory.Browser();
        var c = Session();
        string db = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10.5), (2, 20);");
        var conexao = new { nome = "vendas_sqlite", tipo = "sqlite", usuario = "", servidor = db, datasource = "", login = "", senha = "", cstring = "" };

        var saved = await Post(c, "/Conexoes/btnSalvar", conexao);
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());

        var lista = await c.GetStringAsync("/Conexoes/Listar");
        Assert.Contains("vendas_sqlite", lista);

        var edited = await Post(c, "/Conexoes/btnSalvar", conexao with { });
        Assert.True(edited.GetProperty("status").GetBoolean());

        var tested = await Post(c, "/Conexoes/btntestar", conexao);
        Assert.True(tested.GetProperty("bret").GetBoolean(), tested.ToString());

        var deleted = await Post(c, "/Conexoes/fexcluir", new { Nome = "vendas_sqlite", usuario = "" });
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.DoesNotContain("vendas_sqlite", await c.GetStringAsync("/Conexoes/Listar"));
    }

    [Fact]
    public async Task Connection_without_a_name_is_refused()
    {
        var c = Session();
        var r = await Post(c, "/Conexoes/btnSalvar", new { nome = "", tipo = "sqlite", servidor = "x.db" });
        Assert.False(r.GetProperty("status").GetBoolean());
        Assert.Contains("NOME", r.GetProperty("message").GetString());
    }
}
