using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Xunit;

namespace TelleNo.Tests;

/// <summary>The DefaultWeb screen: the DefaultWebController pieces (issues 4 to 7).</summary>
[Collection("app")]
public class DefaultWebTests
{
    readonly AppFactory factory;
    public DefaultWebTests(AppFactory factory) => this.factory = factory;

    /// <summary>A browser with a logged-in context, made the way the program makes one.</summary>
    HttpClient Session(string empresa = "EMPDW", string login = "adm", string modulo = "BIDW")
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
        ContextManager.SetValue("modulo", modulo);
        accessor.HttpContext = previous;
        client.DefaultRequestHeaders.Add("Cookie", BoundContextStore.CookieName + "=" + secret);
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        return client;
    }

    static async Task<string> Post(HttpClient c, string action, object body)
    {
        var r = await c.PostAsJsonAsync("/DefaultWeb/" + action, body);
        string text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, action + " → " + (int)r.StatusCode + " " + text);
        return text;
    }

    static async Task<JsonElement> PostJson(HttpClient c, string action, object body)
        => JsonDocument.Parse(await Post(c, action, body)).RootElement;

    static async Task<JsonElement> GetJson(HttpClient c, string url)
    {
        var r = await c.GetAsync(url);
        string text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, url + " → " + (int)r.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>The company's project folder (mpath + /intranet/ + module).</summary>
    static string Projeto(string empresa = "EMPDW", string modulo = "BIDW")
    {
        string dir = Path.Combine(AppFactory.WorkDir, empresa, "intranet", modulo);
        Directory.CreateDirectory(Path.Combine(dir, "DashboardWeb"));
        return dir;
    }

    // Issue 4, job 1: the screen's session checks and its refresh/rotation times.
    [Fact]
    public async Task Session_check_and_refresh_time_are_saved_and_read_back()
    {
        var c = Session();
        Assert.True((await PostJson(c, "verifica_sessao", new { })).GetProperty("value").GetBoolean());
        Projeto();
        string path = Path.Combine(AppFactory.WorkDir, "EMPDW");
        await Post(c, "SalvaTempoAtualizacaoERodizio", new { path, projeto = "BIDW", usuario = "adm", tempoAtualizacao = "45", tempoRodizio = "90" });
        Assert.Equal("45", await Post(c, "ObtenhaTempoAtualizacao", new { path, projeto = "BIDW", usuario = "adm" }));
    }

    // Issue 4, job 3: the accounting centre's companies and months.
    [Fact]
    public async Task Accounting_centre_company_and_month_are_created_and_listed()
    {
        var c = Session();
        var empresa = await PostJson(c, "CriarEmpresaCentralContabil", new { Nome = "Padaria Central" });
        await Post(c, "CriarMesCentralContabil", new { MesAno = "2026-03" });
        var config = await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil");
        string text = config.ToString();
        Assert.Contains("Padaria Central", text);
        Assert.Contains("2026-03", text);
        await Post(c, "ExcluirEmpresaCentralContabil", new { Id = empresa.GetProperty("id").GetString() });
        Assert.DoesNotContain("Padaria Central", (await GetJson(c, "/DefaultWeb/ConfiguracaoEmpresasCentralContabil")).ToString());
    }
}
