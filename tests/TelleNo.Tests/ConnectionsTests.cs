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

    static List<string> Nomes(System.Data.DataTable t) => t.Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();

    // Job 1: create, list, edit, test and delete a connection.
    [Fact]
    public async Task Connection_is_created_listed_tested_and_deleted()
    {
        var c = Session();
        string db = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10.5), (2, 20);");
        var conexao = new { nome = "vendas_sqlite", tipo = "sqlite", usuario = "", servidor = db, datasource = "", login = "", senha = "", cstring = "" };

        var saved = await Post(c, "/Conexoes/btnSalvar", conexao);
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());

        // The list screen stays behind the licence check (no licence here); its table comes from ListagemConexoes.
        Assert.Contains("vendas_sqlite", Nomes(new ConexoesController().ListagemConexoes("EMP1")));

        var edited = await Post(c, "/Conexoes/btnSalvar", conexao with { });
        Assert.True(edited.GetProperty("status").GetBoolean());

        var tested = await Post(c, "/Conexoes/btntestar", conexao);
        Assert.True(tested.GetProperty("bret").GetBoolean(), tested.ToString());

        var deleted = await Post(c, "/Conexoes/fexcluir", new { Nome = "vendas_sqlite", usuario = "" });
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.DoesNotContain("vendas_sqlite", Nomes(new ConexoesController().ListagemConexoes("EMP1")));
    }

    [Fact]
    public async Task Connection_without_a_name_is_refused()
    {
        var c = Session();
        var r = await Post(c, "/Conexoes/btnSalvar", new { nome = "", tipo = "sqlite", servidor = "x.db" });
        Assert.False(r.GetProperty("status").GetBoolean());
        Assert.Contains("NOME", r.GetProperty("message").GetString());
    }

    [Fact]
    public async Task PostgreSql_connection_is_tested_and_a_wrong_password_refused()
    {
        using var pg = LocalPostgres.Start();
        if (pg == null) return; // no PostgreSQL server binaries on this machine
        var c = Session();
        var conexao = new { nome = "pg", tipo = "postgre", servidor = "127.0.0.1:" + pg.Port, datasource = "postgres", login = "tester", senha = pg.Password, cstring = "" };

        var ok = await Post(c, "/Conexoes/btntestar", conexao);
        Assert.True(ok.GetProperty("bret").GetBoolean(), ok.ToString());

        var refused = await Post(c, "/Conexoes/btntestar", conexao with { senha = "wrong" });
        Assert.False(refused.GetProperty("bret").GetBoolean());
        Assert.Contains("password authentication failed", refused.GetProperty("cmensagem").GetString());
    }
}

/// <summary>A throwaway PostgreSQL cluster on 127.0.0.1 with password authentication, for the connection tests.</summary>
sealed class LocalPostgres : IDisposable
{
    public int Port { get; private init; }
    public string Password { get; } = "pw" + Guid.NewGuid().ToString("N")[..8];
    string dir;

    static string Bin(string name)
    {
        foreach (var d in new[] { "/usr/local/bin", "/usr/bin" }.Concat(Directory.Exists("/usr/lib/postgresql") ? Directory.GetDirectories("/usr/lib/postgresql").Select(v => v + "/bin") : []))
            if (File.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
        return null;
    }

    static void Run(string file, string args)
    {
        bool root = Environment.UserName == "root";
        var psi = new ProcessStartInfo(root ? "runuser" : file, root ? "-u postgres -- " + file + " " + args : args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        string err = p.StandardError.ReadToEnd(); p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + ": " + err);
    }

    public static LocalPostgres Start()
    {
        string initdb = Bin("initdb"), pgctl = Bin("pg_ctl");
        if (initdb == null || pgctl == null) return null;
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var pg = new LocalPostgres { Port = port, dir = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(pg.dir);
        File.WriteAllText(pg.dir + "/pw", pg.Password);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(pg.dir, (UnixFileMode)0x1FF);
        Run(initdb, $"-D {pg.dir}/data -U tester --pwfile={pg.dir}/pw --auth=scram-sha-256");
        Run(pgctl, $"-D {pg.dir}/data -l {pg.dir}/log -w -o \"-p {port} -k {pg.dir} -c listen_addresses=127.0.0.1\" start");
        return pg;
    }

    public void Dispose()
    {
        try { Run(Bin("pg_ctl"), $"-D {dir}/data -m immediate -w stop"); } catch { }
        try { Directory.Delete(dir, true); } catch { }
    }
}
