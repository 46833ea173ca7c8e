/*
 * Checks the program as a whole through its test host. The root and unknown contexts lead to the
 * login, and a failing request is appended to log/Error.log. A user of a company's external
 * database exports a dashboard by query string, and Hangfire runs on its SQLite storage. The
 * version history is published once into a database found beside the content root, and a separate
 * example assembly runs. The tests share the started program of the "app" collection.
 */
using System.Net;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using TelleNo.Architecture.Web.Services;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

[Collection("app")]
public class StartTests(AppFactory app)
{
    [Fact]
    public async Task RootRedirectsToLogin()
    {
        var response = await app.Browser().GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Login", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task UnknownContextIsRefused()
    {
        var client = app.Browser();
        var json = await client.GetAsync("/DadosBI/Index?ctx=nocontext");
        // Without an HTML Accept header, an unknown ctx gets 401 with a message, while a browser
        // asking for HTML is redirected to /Login.
        Assert.Equal(HttpStatusCode.Unauthorized, json.StatusCode);
        Assert.Contains("Sessão inválida", await json.Content.ReadAsStringAsync());

        var page = new HttpRequestMessage(HttpMethod.Get, "/DadosBI/Index?ctx=nocontext");
        page.Headers.Accept.ParseAdd("text/html");
        var html = await client.SendAsync(page);
        Assert.Equal(HttpStatusCode.Redirect, html.StatusCode);
        Assert.Equal("/Login", html.Headers.Location?.OriginalString);

        // The login page itself stays reachable with the same unknown ctx.
        var login = await client.GetAsync("/Login?ctx=nocontext");
        Assert.NotEqual(HttpStatusCode.Unauthorized, login.StatusCode);
    }

    [Fact]
    public async Task RequestErrorIsAppendedToErrorLog()
    {
        string log = Path.Combine(AppContext.BaseDirectory, "log", "Error.log");
        // The log's size before the request: growth shows that this request appended an entry,
        // even if earlier tests wrote to the same file.
        long before = File.Exists(log) ? new FileInfo(log).Length : 0;

        // Without a valid login the action answers null, which MVC turns into an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => app.Browser().GetAsync("/DadosBI/Index?modulo=x"));

        string text = File.ReadAllText(log);
        Assert.True(text.Length > before);
        Assert.Contains("PATH: /DadosBI/Index", text);
    }

    [Fact]
    public async Task DadosBI_exports_the_dashboard_for_a_user_of_the_external_database()
    {
        var client = app.Browser();
        // Fresh names keep this company, module and dashboard apart from other tests sharing the
        // working folder.
        string empresa = Name("ext"), modulo = Name("m"), painel = Name("d");
        ExternalUser(empresa, "ana", "pw");
        EmptyDashboard(empresa, modulo, painel);
        string xlsx = Path.Combine(AppFactory.WorkDir, "temp", painel + ".xlsx");
        // Login, password, company and dashboard all go in the query; the answer is only the path
        // of the xlsx saved in the working folder's temp.
        Assert.Equal("Salvo em: " + xlsx, await client.GetStringAsync($"/DadosBI/Index?modulo={modulo}&login=ana&senha=pw&lempresa={empresa}&dashboard={painel}"));
        Assert.True(File.Exists(xlsx));
    }

    [Fact]
    public async Task HangfireRunsOnSqlite()
    {
        // Opening a browser starts the program, which creates the Hangfire storage file.
        app.Browser();
        Assert.True(File.Exists(Path.Combine(AppFactory.DataDir, "Hangfire.sqlite")));
        var monitor = JobStorage.Current.GetMonitoringApi();
        // Waits up to 50 × 100 ms, 5 seconds, for a Hangfire server to register.
        for (int i = 0; i < 50 && monitor.Servers().Count == 0; i++)
            await Task.Delay(100);
        Assert.NotEmpty(monitor.Servers());
        string id = BackgroundJob.Enqueue(() => Console.WriteLine("hangfire ok"));
        Assert.NotNull(monitor.JobDetails(id));
        // The dashboard route must exist; any status but 404 passes.
        Assert.NotEqual(HttpStatusCode.NotFound, (await app.Browser().GetAsync("/hangfire")).StatusCode);
    }

    [Fact]
    public async Task VersionHistoryIsPublishedWhereItsDatabaseIsFound()
    {
        string root = Path.Combine(Path.GetTempPath(), "tellenoversions-" + Guid.NewGuid().ToString("N"));
        // A new temp root per run, with the database under ContratosRecorrentes/App_Data, beside
        // the src folder used as the content root.
        string db = Path.Combine(root, "ContratosRecorrentes", "App_Data", "contratos-recorrentes.db");
        Directory.CreateDirectory(Path.GetDirectoryName(db));
        Exec(db, "CREATE TABLE Usuarios (Id TEXT PRIMARY KEY)");

        // Applied twice, and the entry's key must still appear exactly once.
        await BiWebVersionHistoryPublisher.ApplyAsync(new Env { ContentRootPath = Path.Combine(root, "src") });
        await BiWebVersionHistoryPublisher.ApplyAsync(new Env { ContentRootPath = Path.Combine(root, "src") });

        Assert.Equal(1L, (long)Scalar(db, "SELECT COUNT(*) FROM HistoricoVersoes WHERE Chave = '2026-08-29-downloads-versao-8-desktop'"));
    }

    [Fact]
    public void SearchAbstractionsExampleRuns()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // The example writes to the console, so its output is captured, and Console.Out is
        // restored in finally even if the example throws.
        Console.SetOut(output);
        try
        {
            // Runs the example assembly's entry point with no arguments.
            var main = System.Reflection.Assembly.Load("AzureCognitiveSearchExample").EntryPoint;
            main.Invoke(null, [Array.Empty<string>()]);
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Contains("count: 2", output.ToString());
        Assert.Contains("dashboard: 2", output.ToString());
    }

    /// <summary>
    /// A minimal host environment for the publisher; only ContentRootPath is set.
    /// </summary>
    private sealed class Env : IWebHostEnvironment
    {
        public string ContentRootPath { get; set; }
        public string WebRootPath { get; set; }
        public IFileProvider WebRootFileProvider { get; set; }
        public string ApplicationName { get; set; }
        public IFileProvider ContentRootFileProvider { get; set; }
        public string EnvironmentName { get; set; }
    }
}
