using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;

namespace TelleNo.Tests;

[Collection("app")]
public class ViewsTests
{
    private readonly AppFactory factory;

    public ViewsTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    private T Screen<T>(string query, params (string key, string value)[] values) where T : Controller
    {
        var services = factory.Services.CreateScope().ServiceProvider;
        var http = new DefaultHttpContext { RequestServices = services };
        http.Request.Method = "GET";
        http.Request.QueryString = new QueryString(query);
        http.Items["ctx"] = Guid.NewGuid().ToString("N");
        http.SetEndpoint(new Endpoint(null, null, "screen"));
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        foreach (var (key, value) in values)
            ContextManager.SetValue(key, value);
        var c = services.GetRequiredService<T>();
        c.ControllerContext = new ControllerContext(new ActionContext(http, new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        return c;
    }

    private T Admin<T>(string empresa = "emp1", string query = "") where T : Controller =>
        Screen<T>(query, ("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"), ("criadoem", DateTime.Now.ToString("o")));

    private static async Task<string> Render(Controller c, IActionResult result, string action)
    {
        c.RouteData.Values["controller"] = c.GetType().Name.Replace("Controller", "");
        c.RouteData.Values["action"] = action;
        var body = new MemoryStream();
        c.HttpContext.Response.Body = body;
        await result.ExecuteResultAsync(c.ControllerContext);
        return System.Text.Encoding.UTF8.GetString(body.ToArray());
    }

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

    private static string Module()
    {
        string modulo = "m" + Guid.NewGuid().ToString("N")[..8];
        string source = Path.Combine(AppFactory.DataDir, modulo + "_vendas.db");
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + source))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "create table vendas (codigo integer primary key, regiao text, valor real);insert into vendas values (1,'Sul',100),(2,'Norte',30);";
            cmd.ExecuteNonQuery();
        }
        string pasta = Path.Combine(AppFactory.WorkDir, "emp1", "intranet", modulo);
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "query.memo"), "select codigo, regiao, valor from vendas");
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, "Aplicativos.db")))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "insert into aplicativos (empresa, modulo, amigavel, tipoconexao, tconexao, chave, btsql) values ('emp1', @m, 'Vendas', 'sqlite', @c, 'codigo', 'vendas')";
            cmd.Parameters.AddWithValue("@m", modulo);
            cmd.Parameters.AddWithValue("@c", new BaseController().clsCrypto("Data Source=" + source, true));
            cmd.ExecuteNonQuery();
        }
        return modulo;
    }

    [Fact]
    public async Task Explore()
    {
        var log = new System.Text.StringBuilder();
        async Task Try(string name, Func<Task<string>> f)
        {
            try { var html = await f(); File.WriteAllText("/tmp/p17/" + name + ".html", html); log.AppendLine("== " + name + " OK " + html.Length + "\n" + html.Substring(0, Math.Min(html.Length, 1500))); }
            catch (Exception e) { log.AppendLine("== " + name + " FAIL " + e); }
        }
        await Try("Ajuda", async () => { var c = Admin<AjudaController>(); return await Render(c, c.Ajuda(), "Ajuda"); });
        await Try("BaseConhecimento", async () => { var c = Admin<AjudaController>(); return await Render(c, await c.BaseConhecimento(), "BaseConhecimento"); });
        await Try("HistoricoVersoes", async () => { var c = Admin<AjudaController>(); return await Render(c, await c.HistoricoVersoes(), "HistoricoVersoes"); });
        await Try("CadastroGrupos", async () => { var c = Admin<CadastroGruposController>(); return await Render(c, c.CadastroGrupos(), "CadastroGrupos"); });
        await Try("CadastroPerfis", async () => { var c = Admin<CadastroPerfisController>(); return await Render(c, c.CadastroPerfis(""), "CadastroPerfis"); });
        await Try("Estatistica", async () => { var c = Admin<ConexoesController>(); return await Render(c, c.Estatistica("emp1"), "Estatistica"); });
        await Try("Integracoes", async () => { var c = Admin<ConexoesController>(); return await Render(c, c.Integracoes(), "Integracoes"); });
        await Try("ConexaoFormulario", async () => { var c = Admin<ConexoesController>(); return await Render(c, c.CriarOuEditar("", ""), "CriarOuEditar"); });
        await Try("ConfiguracoesRelatorio", async () => { var c = Admin<ConfiguracoesRelatorioController>(); return await Render(c, c.ConfiguracoesRelatorio(), "ConfiguracoesRelatorio"); });
        await Try("ConfiguracoesUsuario", async () => { var c = Admin<ConfiguracoesUsuarioController>(); return await Render(c, c.ConfiguracoesUsuario(), "ConfiguracoesUsuario"); });
        using (var con = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, "Conexoes.db")))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "insert into conexoes (nome, empresa, tipo) values ('dicv', 'emp1', 'sqlite')";
            cmd.ExecuteNonQuery();
        }
        await Try("Configuracoesdicionarioweb", async () => { var c = Admin<ConfiguracoesdicionariowebController>("emp1", "?id=dicv"); return await Render(c, c.Configuracoesdicionarioweb("", "", ""), "Configuracoesdicionarioweb"); });
        string modulo = Module();
        await Try("DicionarioBI", async () => { var c = Screen<DicionarioBIController>("", ("login", "adm"), ("adm", "sim"), ("lempresa", "emp1"), ("modulo", modulo), ("cenario", "padrao")); return await Render(c, c.DicionarioBI(), "DicionarioBI"); });
        var client = LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", "emp1"), ("multi", "true"), ("modulo", modulo), ("cenario", "padrao"), ("id_dicionario", "dicv"));
        foreach (var url in new[] { "/Ajuda/Ajuda", "/Ajuda/BaseConhecimento", "/Ajuda/HistoricoVersoes", "/CadastroGrupos/CadastroGrupos", "/CadastroPerfis/CadastroPerfis", "/Conexoes/Estatistica", "/Conexoes/Integracoes", "/Conexoes/CriarOuEditar", "/ConfiguracoesRelatorio", "/ConfiguracoesUsuario", "/Configuracoesdicionarioweb/Configuracoesdicionarioweb", "/DicionarioBI/DicionarioBI", "/DefaultWeb", "/Default/Default" })
        {
            try {
            var r = await client.GetAsync(url);
            string t = await r.Content.ReadAsStringAsync();
            log.AppendLine("HTTP " + url + " " + (int)r.StatusCode + " " + r.Headers.Location + " " + t.Substring(0, Math.Min(200, t.Length)).Replace("\n", " "));
            } catch (Exception e) { log.AppendLine("HTTP " + url + " EXC " + e.GetBaseException().Message); }
        }
        File.WriteAllText("/tmp/p17/explore.txt", log.ToString());
    }
}
