using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Services;
using Xunit;

namespace TelleNo.Tests;

/// <summary>
/// WhatsApp and Telegram: sending through the APIs the code supports, the webhooks, the agents
/// and the channel settings, through the started program. The outside APIs take their address
/// from the company's record or Config.db, so they point at a local server of the test's own.
/// </summary>
[Collection("app")]
public class WhatsAppTests
{
    private readonly AppFactory factory;

    public WhatsAppTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>A stand-in for an outside API on 127.0.0.1: keeps each request and answers with <see cref="Reply"/>.</summary>
    private sealed class FakeApi : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly List<(string Method, string Path, System.Collections.Specialized.NameValueCollection Headers, string Body)> Requests = new();
        public string Reply = "{\"ok\":true,\"status\":true}";
        public string Url { get; }

        public FakeApi()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); } catch { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add((c.Request.HttpMethod, c.Request.Url!.AbsolutePath, c.Request.Headers, body));
                    byte[] bytes = Encoding.UTF8.GetBytes(Reply);
                    c.Response.ContentType = "application/json";
                    c.Response.OutputStream.Write(bytes);
                    c.Response.Close();
                }
            });
        }

        public (string Method, string Path, System.Collections.Specialized.NameValueCollection Headers, string Body) Single(string path)
        {
            lock (Requests) return Assert.Single(Requests, r => r.Path == path);
        }

        public void Dispose() => listener.Close();
    }

    private static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    private static object Exec(string db, string sql, params (string, object)[] args)
    {
        using var con = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>A company whose WhatsApp goes through <paramref name="tipo"/> at the fake API, and one user with a WhatsApp number.</summary>
    private static string Company(string tipo, FakeApi api, string login = "", string whatsapp = "")
    {
        string empresa = Name("wa");
        Exec("Empresas.db", "INSERT INTO empresas(empresa, tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken, uazapiUrl, uazapiInstanceToken) VALUES(@e,@t,@u,'INST','TOK','CLI',@u,@ut)",
            ("@e", empresa), ("@t", tipo), ("@u", api?.Url ?? ""), ("@ut", "UTOK" + empresa));
        if (login != "")
            Exec("User.db", "INSERT INTO usuarios(usuario, empresa, whatsapp) VALUES(@l,@e,@w)", ("@l", login), ("@e", empresa), ("@w", whatsapp));
        return empresa;
    }

    /// <summary>A browser logged in with the given session values (as the login makes them).</summary>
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
        var client = factory.Browser();
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        client.DefaultRequestHeaders.Add("Cookie", http.Response.Headers.SetCookie.ToString().Split(';')[0]);
        return client;
    }

    private static string Send(string empresa, string whatsapp, string message, string base64Pdf = "") =>
        "/envioWhats/enviawhats?whatsapp=" + Uri.EscapeDataString(whatsapp) + "&message=" + Uri.EscapeDataString(message) +
        "&ispostman=false&lempresa=" + empresa + "&base64Pdf=" + Uri.EscapeDataString(base64Pdf);

    [Fact]
    public async Task Text_file_and_dashboard_image_go_out_through_ZApi_and_UazApi()
    {
        using var api = new FakeApi();
        var client = factory.Browser();
        string zapi = Company("ZAPI", api);

        Assert.Equal("", await client.GetStringAsync(Send(zapi, "(11) 98765-4321", "Olá")));
        var text = api.Single("/instances/INST/token/TOK/send-text");
        Assert.Equal("CLI", text.Headers["Client-Token"]);
        var sent = JsonDocument.Parse(text.Body).RootElement;
        Assert.Equal("5511987654321", sent.GetProperty("phone").GetString());
        Assert.Equal("Olá", sent.GetProperty("message").GetString());

        string pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4"));
        Assert.Equal("", await client.GetStringAsync(Send(zapi, "11987654321", "Relatório", pdf)));
        var file = JsonDocument.Parse(api.Single("/instances/INST/token/TOK/send-document").Body).RootElement;
        Assert.Equal("data:application/pdf;base64," + pdf, file.GetProperty("document").GetString());
        Assert.Equal("analise.pdf", file.GetProperty("fileName").GetString());

        string temp = Path.Combine(AppFactory.WorkDir, "wwwroot", "temp");
        Directory.CreateDirectory(temp);
        string png = Name("dash") + ".png";
        await File.WriteAllBytesAsync(Path.Combine(temp, png), new byte[] { 137, 80, 78, 71 });
        Assert.Equal("", await client.GetStringAsync(Send(zapi, "11987654321", "<img src='/temp/" + png + "'>\nVendas do mês")));
        var image = JsonDocument.Parse(api.Single("/instances/INST/token/TOK/send-image").Body).RootElement;
        Assert.Equal("data:image/png;base64,iVBORw==", image.GetProperty("image").GetString());
        Assert.Equal("Vendas do mês", image.GetProperty("caption").GetString());

        string uaz = Company("UazAPI", api);
        Assert.Equal("", await client.GetStringAsync(Send(uaz, "5511987654321", "Bom dia")));
        var uazText = api.Single("/send/text");
        Assert.Equal("UTOK" + uaz, uazText.Headers["token"]);
        Assert.Equal("Bom dia", JsonDocument.Parse(uazText.Body).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task ZApi_routes_send_to_the_company_server_and_refuse_an_empty_number()
    {
        using var api = new FakeApi();
        string empresa = Company("ZAPI", api);
        var client = LoggedIn(("login", "adm"), ("lempresa", empresa));

        var refused = await client.PostAsJsonAsync("/ZApi/SendText", new { phone = "", message = "Oi" });
        var refusal = JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement;
        Assert.False(refusal.GetProperty("Success").GetBoolean());
        Assert.Equal(400, refusal.GetProperty("StatusCode").GetInt32());
        Assert.Empty(api.Requests);

        var ok = JsonDocument.Parse(await (await client.PostAsJsonAsync("/ZApi/SendDocument", new { phone = "5511987654321", document = "https://x/y.pdf" })).Content.ReadAsStringAsync()).RootElement;
        Assert.True(ok.GetProperty("Success").GetBoolean(), ok.ToString());
        var doc = JsonDocument.Parse(api.Single("/instances/INST/token/TOK/send-document").Body).RootElement;
        Assert.Equal("documento.pdf", doc.GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task An_incoming_UazApi_message_is_stored_and_answered_with_the_main_menu()
    {
        using var api = new FakeApi();
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, "(11) 91234-5678");
        var payload = new
        {
            EventType = "messages",
            token = "UTOK" + empresa,
            message = new { text = "oi", id = Name("m"), fromMe = false, isGroup = false, sender_pn = "5511912345678@s.whatsapp.net" }
        };

        var response = await factory.Browser().PostAsJsonAsync("/webhook/whatsapp-uazapi", payload);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var reply = JsonDocument.Parse(api.Single("/send/text").Body).RootElement;
        Assert.Equal("5511912345678", reply.GetProperty("number").GetString());
        Assert.Contains("Menu principal", reply.GetProperty("text").GetString());
        Assert.Equal("oi", Exec("whatsapp.db", "SELECT recebida FROM whatsapp_mensagens WHERE telefone='5511912345678' AND empresa=@e", ("@e", empresa)));
    }
}
