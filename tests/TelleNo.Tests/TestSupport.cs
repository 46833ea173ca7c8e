using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Xunit;

namespace TelleNo.Tests;

/// <summary>
/// What the test classes share: sessions made as the log-in makes them, the program's controllers on
/// requests of their own, SQL on the SQLite files, and the answers of the routes.
/// </summary>
static class TestSupport
{
    /// <summary>
    /// A browser whose context holds the given values, made as the log-in makes it: the values are
    /// set through ContextManager on a request carrying the browser's cookie, and the browser sends
    /// that cookie and the context's handle (X-Ctx).
    /// </summary>
    public static HttpClient Session(AppFactory factory, params (string Key, string Value)[] values) =>
        Session(factory, factory.Browser(), values);

    /// <summary>The same, on a browser the caller made.</summary>
    public static HttpClient Session(AppFactory factory, HttpClient client, params (string Key, string Value)[] values)
    {
        string ctx = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
        var accessor = factory.Services.GetRequiredService<IHttpContextAccessor>();
        var http = new DefaultHttpContext { Items = { ["ctx"] = ctx } };
        http.Request.Headers.Cookie = BoundContextStore.CookieName + "=" + secret;
        var previous = accessor.HttpContext;
        accessor.HttpContext = http;
        foreach (var (key, value) in values)
            ContextManager.SetValue(key, value);
        accessor.HttpContext = previous;
        client.DefaultRequestHeaders.Add("Cookie", BoundContextStore.CookieName + "=" + secret);
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        return client;
    }

    /// <summary>
    /// A controller of the started program on a request of its own, as MVC would make it, with the
    /// given context values; the request stays the current one of ContextManager.
    /// </summary>
    public static T Controller<T>(AppFactory factory, string method, string query, params (string Key, string Value)[] values) where T : Controller
    {
        var services = factory.Services.CreateScope().ServiceProvider;
        var http = new DefaultHttpContext { RequestServices = services };
        http.Request.Method = method;
        http.Request.QueryString = new QueryString(query);
        http.Items["ctx"] = Guid.NewGuid().ToString("N");
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        foreach (var (key, value) in values)
            ContextManager.SetValue(key, value);
        var c = services.GetRequiredService<T>();
        c.ControllerContext = new ControllerContext(new ActionContext(http, new Microsoft.AspNetCore.Routing.RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor()));
        return c;
    }

    /// <summary>The HTML a result renders, the view found as MVC finds it for the action.</summary>
    public static async Task<string> Render(Controller c, IActionResult result, string action)
    {
        c.RouteData.Values["controller"] = c.GetType().Name.Replace("Controller", "");
        c.RouteData.Values["action"] = action;
        var body = new MemoryStream();
        c.HttpContext.Response.Body = body;
        await result.ExecuteResultAsync(c.ControllerContext);
        return Encoding.UTF8.GetString(body.ToArray());
    }

    /// <summary>A SQLite file: a name under <see cref="AppFactory.DataDir"/>, or a full path.</summary>
    static SqliteConnection Open(string db)
    {
        var con = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        con.Open();
        return con;
    }

    static SqliteCommand Command(SqliteConnection con, string sql, (string, object)[] args)
    {
        var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Runs the statements on the SQLite file (see <see cref="Open"/>).</summary>
    public static void Exec(string db, string sql, params (string, object)[] args)
    {
        using var con = Open(db);
        using var cmd = Command(con, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>The first value the statements give on the SQLite file (see <see cref="Open"/>).</summary>
    public static object Scalar(string db, string sql, params (string, object)[] args)
    {
        using var con = Open(db);
        using var cmd = Command(con, sql, args);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// A BI module of the company whose query (intranet/MOD/query.memo) reads the table vendas (key
    /// codigo) of a SQLite connection of its own, made by the statements given.
    /// </summary>
    public static string BiModule(string empresa, string vendas, string query)
    {
        string modulo = Name("m");
        string source = Path.Combine(AppFactory.DataDir, modulo + "_vendas.db");
        Exec(source, vendas);
        string pasta = Path.Combine(AppFactory.WorkDir, empresa, "intranet", modulo);
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, "query.memo"), query);
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo, amigavel, tipoconexao, tconexao, chave, btsql) values (@e, @m, 'Vendas', 'sqlite', @c, 'codigo', 'vendas')",
            ("@e", empresa), ("@m", modulo), ("@c", new BaseController().clsCrypto("Data Source=" + source, true)));
        return modulo;
    }

    /// <summary>An empty dashboard (title "Resumo") named id in the company's module.</summary>
    public static void EmptyDashboard(string empresa, string modulo, string id)
    {
        string web = Path.Combine(AppFactory.WorkDir, empresa, "intranet", modulo, "DashboardWeb");
        Directory.CreateDirectory(web);
        File.WriteAllText(Path.Combine(web, id + ".xml"), "<Dashboard><Title Text=\"Resumo\" /><DataSources /><Items /></Dashboard>");
    }

    /// <summary>
    /// The company's external user database, as its settings name it (tipo_externo, conexao_externo
    /// with the "path" placeholder, sql_externo): a SQLite file of the working folder holding the one user given.
    /// </summary>
    public static void ExternalUser(string empresa, string login, string senha)
    {
        string db = Name("usuarios") + ".db";
        Exec(Path.Combine(AppFactory.WorkDir, db), "CREATE TABLE usuarios (login TEXT, senha TEXT, empresa TEXT, adm TEXT); INSERT INTO usuarios VALUES (@l, @s, @e, 'sim')",
            ("@l", login), ("@s", senha), ("@e", empresa));
        foreach (var (key, value) in new[] { ("tipo_externo", "sqlite"), ("conexao_externo", "Data Source=path/" + db),
            ("sql_externo", "select * from usuarios where login='#login#' and senha='#senha#'") })
            Exec("Config.db", "insert or replace into config (key, value) values (@k, @v)", ("@k", empresa + "_" + key), ("@v", value));
    }

    /// <summary>
    /// The help database (knowledge base and version history, holding the rows given) the config
    /// points at until disposed.
    /// </summary>
    public static IDisposable HelpDatabase(string artigos, string versoes)
    {
        string db = Path.Combine(AppFactory.WorkDir, "..", Name("ajuda") + ".db");
        Exec(db, @"CREATE TABLE BaseConhecimentoArtigos (Id TEXT, Titulo TEXT, Assunto TEXT, Conteudo TEXT, AtualizadoEmUtc TEXT, Ativo INTEGER);
            INSERT INTO BaseConhecimentoArtigos VALUES " + artigos + @";
            CREATE TABLE HistoricoVersoes (Id TEXT, Categoria TEXT, Texto TEXT, DataHoraUtc TEXT, Ativo INTEGER);
            INSERT INTO HistoricoVersoes VALUES " + versoes + ";");
        Exec("Config.db", "insert or replace into config (key, value) values ('contratosRecorrentesDb', @d)", ("@d", db));
        return new Cleanup(() => Exec("Config.db", "delete from config where key='contratosRecorrentesDb'"));
    }

    sealed class Cleanup(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>The folder of the working folder, removed if an earlier test made it, as on a fresh start.</summary>
    public static string Fresh(params string[] folder)
    {
        string path = Path.Combine([AppFactory.WorkDir, .. folder]);
        if (Directory.Exists(path)) Directory.Delete(path, true);
        return path;
    }

    /// <summary>A name of the prefix not used before.</summary>
    public static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The answer as JSON, which must be a success.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>Posts the body as JSON; the answer, JSON, must be a success.</summary>
    public static async Task<JsonElement> PostJson(HttpClient c, string url, object body) =>
        await Answer(url, await c.PostAsJsonAsync(url, body));

    /// <summary>Gets the url; the answer, JSON, must be a success.</summary>
    public static async Task<JsonElement> GetJson(HttpClient c, string url) =>
        await Answer(url, await c.GetAsync(url));

    static async Task<JsonElement> Answer(string url, HttpResponseMessage r)
    {
        string text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, url + " → " + (int)r.StatusCode + " " + text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>A port of 127.0.0.1 free when asked.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The rows an extract file keeps, each as its values (invariant culture) a space apart.</summary>
    public static List<string> Linhas(string dat)
    {
        var tabela = new System.Data.DataTable();
        tabela.ReadXml(dat);
        return tabela.Rows.Cast<System.Data.DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))).ToList();
    }

    /// <summary>Copies the folder's files, its subfolders' too, over those of the destination.</summary>
    public static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }
}

/// <summary>
/// The hosts the program's outgoing HTTP calls went to while this lives, reached or not (the
/// activities of System.Net.Http), and the bodies they sent (its diagnostic events): for calls to
/// public hosts fixed in the code, run up to the call.
/// </summary>
sealed class OutgoingHosts : IDisposable, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
{
    readonly List<string> hosts = new(), bodies = new();
    readonly List<IDisposable> subscriptions = new();
    readonly ActivityListener listener;

    public OutgoingHosts()
    {
        listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "System.Net.Http",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = activity => { lock (hosts) hosts.Add(activity.GetTagItem("server.address") as string); }
        };
        ActivitySource.AddActivityListener(listener);
        subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
    }

    public List<string> Hosts { get { lock (hosts) return hosts.ToList(); } }

    public List<string> Bodies { get { lock (bodies) return bodies.ToList(); } }

    public void OnNext(DiagnosticListener source)
    {
        if (source.Name == "HttpHandlerDiagnosticListener")
            lock (subscriptions) subscriptions.Add(source.Subscribe(this, name => name == "System.Net.Http.Request"));
    }

    public void OnNext(KeyValuePair<string, object> e)
    {
        if (e.Value.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage { Content: not null } request)
            lock (bodies) bodies.Add(request.Content.ReadAsStringAsync().Result);
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }

    public void Dispose()
    {
        listener.Dispose();
        lock (subscriptions) subscriptions.ForEach(s => s.Dispose());
    }
}

/// <summary>A small HTTP server on 127.0.0.1 that answers as an outside API would, keeping each request it got.</summary>
sealed class LocalApi : IDisposable
{
    /// <summary>A request the server got; as text, its address and body a line apart.</summary>
    public sealed record Request(string Method, Uri Url, NameValueCollection Headers, string Body)
    {
        public string Path => Url.AbsolutePath;
        public override string ToString() => Url + "\n" + Body;
    }

    readonly HttpListener listener = new();
    readonly Func<HttpListenerRequest, LocalApi, (int Status, string Type, string Body)> answer;
    readonly HashSet<string> once = new();

    /// <summary>The server's address, ending in "/".</summary>
    public string Url { get; private set; }

    /// <summary>The address without its closing "/", as the company settings keep an API's address.</summary>
    public string Root => Url.TrimEnd('/');

    public List<Request> Requests { get; } = new();

    /// <summary>A server answering each request with the content type and body given.</summary>
    public static LocalApi Start(Func<HttpListenerRequest, (string type, string body)> answer) =>
        new((request, _) => { var (type, body) = answer(request); return (200, type + "; charset=utf-8", body); });

    /// <summary>A JSON API whose handler gives the status and body (a 429 tells to retry at once).</summary>
    public static LocalApi Json(Func<HttpListenerRequest, LocalApi, (int Status, string Body)> answer) =>
        new((request, api) => { var (status, body) = answer(request, api); return (status, "application/json", body); });

    LocalApi(Func<HttpListenerRequest, LocalApi, (int, string, string)> answer)
    {
        this.answer = answer;
        for (int attempt = 0; ; attempt++)
        {
            Url = "http://127.0.0.1:" + TestSupport.FreePort() + "/";
            listener.Prefixes.Clear();
            listener.Prefixes.Add(Url);
            try { listener.Start(); break; } catch (HttpListenerException) when (attempt < 5) { }
        }
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream))
            {
                var request = new Request(ctx.Request.HttpMethod, ctx.Request.Url!, ctx.Request.Headers, reader.ReadToEnd());
                lock (Requests) Requests.Add(request);
            }
            var (status, type, body) = answer(ctx.Request, this);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            if (status == 429) ctx.Response.AddHeader("Retry-After", "0");
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>True the first time the key is given.</summary>
    public bool Once(string key) { lock (once) return once.Add(key); }

    /// <summary>The one request the server got on the path.</summary>
    public Request Single(string path)
    {
        lock (Requests) return Assert.Single(Requests, r => r.Path == path);
    }

    public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
}

/// <summary>A plain SMTP server on 127.0.0.1 (no AUTH offered): keeps each message's recipients and data.</summary>
sealed class LocalSmtp : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public readonly List<(List<string> To, string Data)> Mails = new();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public LocalSmtp()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    void Serve(TcpClient client)
    {
        using var _ = client;
        using var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        writer.WriteLine("220 local");
        var to = new List<string>();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            string cmd = line.ToUpperInvariant();
            if (cmd.StartsWith("EHLO") || cmd.StartsWith("HELO")) writer.WriteLine("250 local");
            else if (cmd.StartsWith("RCPT TO:")) { to.Add(line[8..].Trim(' ', '<', '>')); writer.WriteLine("250 ok"); }
            else if (cmd.StartsWith("DATA"))
            {
                writer.WriteLine("354 go");
                var data = new StringBuilder();
                while ((line = reader.ReadLine()) != null && line != ".") data.AppendLine(line);
                lock (Mails) Mails.Add((to, data.ToString()));
                to = new List<string>();
                writer.WriteLine("250 queued");
            }
            else if (cmd.StartsWith("QUIT")) { writer.WriteLine("221 bye"); return; }
            else writer.WriteLine("250 ok");
        }
    }

    public void Dispose() => listener.Stop();
}
