using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Services;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// WhatsApp and Telegram: sending through the APIs the code supports, the webhooks, the agents
/// and the channel settings, through the started program. The outside APIs take their address
/// from the company's record or Config.db, so they point at a local server of the test's own.
/// </summary>
[Collection("app")]
public class WhatsAppTests
{
    /// <summary>
    /// The started program of the "app" collection, from which each test takes its browser clients
    /// and services.
    /// </summary>
    private readonly AppFactory factory;

    public WhatsAppTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>A stand-in for an outside API on 127.0.0.1: keeps each request and answers with the reply given.</summary>
    private static LocalApi Api(string reply = "{\"ok\":true,\"status\":true}") => LocalApi.Start(_ => ("application/json", reply));

    /// <summary>A company whose WhatsApp goes through <paramref name="tipo"/> at the fake API, and one user with a WhatsApp number.</summary>
    private static string Company(string tipo, LocalApi api, string login = "", string whatsapp = "")
    {
        // Z-API and UazAPI share one base address; the Z-API instance is INST with client token
        // CLI, and the instance tokens are TOK or UTOK followed by the company name.
        string empresa = Name("wa");
        Exec("Empresas.db", "INSERT INTO empresas(empresa, tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken, uazapiUrl, uazapiInstanceToken) VALUES(@e,@t,@u,'INST',@zt,'CLI',@u,@ut)",
            ("@e", empresa), ("@t", tipo), ("@u", api?.Root ?? ""), ("@zt", "TOK" + empresa), ("@ut", "UTOK" + empresa));
        // The user row is written only when a login is given; its whatsapp number is what an
        // incoming message is matched against.
        if (login != "")
            Exec("User.db", "INSERT INTO usuarios(usuario, empresa, whatsapp) VALUES(@l,@e,@w)", ("@l", login), ("@e", empresa), ("@w", whatsapp));
        return empresa;
    }

    /// <summary>A browser logged in with the given session values (as the login makes them).</summary>
    private HttpClient LoggedIn(params (string key, string value)[] values) => Session(factory, values);

    /// <summary>
    /// The number, message and PDF are escaped; the company name goes in unescaped.
    /// </summary>
    private static string Send(string empresa, string whatsapp, string message, string base64Pdf = "") =>
        "/envioWhats/enviawhats?whatsapp=" + Uri.EscapeDataString(whatsapp) + "&message=" + Uri.EscapeDataString(message) +
        "&ispostman=false&lempresa=" + empresa + "&base64Pdf=" + Uri.EscapeDataString(base64Pdf);

    [Fact]
    public async Task Text_file_and_dashboard_image_go_out_through_ZApi_and_UazApi()
    {
        using var api = Api();
        var client = factory.Browser();
        string zapi = Company("ZAPI", api);

        // A successful send answers with an empty body. The number "(11) 98765-4321" loses its
        // punctuation and gains the 55 prefix, giving 5511987654321.
        Assert.Equal("", await client.GetStringAsync(Send(zapi, "(11) 98765-4321", "Olá")));
        var text = api.Single("/instances/INST/token/TOK" + zapi + "/send-text");
        Assert.Equal("CLI", text.Headers["Client-Token"]);
        var sent = JsonDocument.Parse(text.Body).RootElement;
        Assert.Equal("5511987654321", sent.GetProperty("phone").GetString());
        Assert.Equal("Olá", sent.GetProperty("message").GetString());

        // A PDF given as base64 goes to send-document as a data URI, under the file name
        // analise.pdf.
        string pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4"));
        Assert.Equal("", await client.GetStringAsync(Send(zapi, "11987654321", "Relatório", pdf)));
        var file = JsonDocument.Parse(api.Single("/instances/INST/token/TOK" + zapi + "/send-document").Body).RootElement;
        Assert.Equal("data:application/pdf;base64," + pdf, file.GetProperty("document").GetString());
        Assert.Equal("analise.pdf", file.GetProperty("fileName").GetString());

        // The image is written under the program's working wwwroot/temp, where the img tag's
        // /temp/ path is read from.
        string temp = Path.Combine(AppFactory.WorkDir, "wwwroot", "temp");
        Directory.CreateDirectory(temp);
        string png = Name("dash") + ".png";
        await File.WriteAllBytesAsync(Path.Combine(temp, png), new byte[] { 137, 80, 78, 71 });
        // An img tag followed by a newline sends the file to send-image, with the text after the
        // tag as caption.
        Assert.Equal("", await client.GetStringAsync(Send(zapi, "11987654321", "<img src='/temp/" + png + "'>\nVendas do mês")));
        var image = JsonDocument.Parse(api.Single("/instances/INST/token/TOK" + zapi + "/send-image").Body).RootElement;
        // The image is sent as a PNG data URI holding the base64 of the four bytes written above.
        Assert.Equal("data:image/png;base64,iVBORw==", image.GetProperty("image").GetString());
        Assert.Equal("Vendas do mês", image.GetProperty("caption").GetString());

        // A second company on the same server switches the same send to UazAPI: path /send/text,
        // its token in the token header and the message in text.
        string uaz = Company("UazAPI", api);
        Assert.Equal("", await client.GetStringAsync(Send(uaz, "5511987654321", "Bom dia")));
        var uazText = api.Single("/send/text");
        Assert.Equal("UTOK" + uaz, uazText.Headers["token"]);
        Assert.Equal("Bom dia", JsonDocument.Parse(uazText.Body).RootElement.GetProperty("text").GetString());

        // Evolution: the instance is named after the company and the key goes in the apikey header.
        Assert.Equal("", await client.GetStringAsync("/envioWhatsevolution/enviawhats?whatsapp=11987654321&message=Oi&ispostman=false&whatsappInstanciaKey=EVK&lempresa=" + uaz + "&whatsAppApiUrlBase=" + Uri.EscapeDataString(api.Root)));
        var evo = api.Single("/message/sendText/" + uaz);
        Assert.Equal("EVK", evo.Headers["apikey"]);
        // Evolution addresses the number with the @c.us suffix after adding 55.
        Assert.Equal("5511987654321@c.us", JsonDocument.Parse(evo.Body).RootElement.GetProperty("number").GetString());
    }

    [Fact]
    public async Task ZApi_routes_send_to_the_company_server_and_refuse_an_empty_number()
    {
        using var api = Api();
        string empresa = Company("ZAPI", api);
        var client = LoggedIn(("login", "adm"), ("lempresa", empresa));

        // The refusal comes in the JSON body, as Success false with StatusCode 400, and no request
        // reaches the API.
        var refused = await client.PostAsJsonAsync("/ZApi/SendText", new { phone = "", message = "Oi" });
        var refusal = JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement;
        Assert.False(refusal.GetProperty("Success").GetBoolean());
        Assert.Equal(400, refusal.GetProperty("StatusCode").GetInt32());
        Assert.Empty(api.Requests);

        // A document given as a URL is sent with the file name documento.pdf.
        var ok = JsonDocument.Parse(await (await client.PostAsJsonAsync("/ZApi/SendDocument", new { phone = "5511987654321", document = "https://x/y.pdf" })).Content.ReadAsStringAsync()).RootElement;
        Assert.True(ok.GetProperty("Success").GetBoolean(), ok.ToString());
        var doc = JsonDocument.Parse(api.Single("/instances/INST/token/TOK" + empresa + "/send-document").Body).RootElement;
        Assert.Equal("documento.pdf", doc.GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task An_incoming_UazApi_message_is_stored_and_answered_with_the_main_menu()
    {
        using var api = Api();
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, "(11) 91234-5678");
        // The token names the company, and sender_pn minus its @s.whatsapp.net suffix gives the
        // number, which matches the user's stored "(11) 91234-5678".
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
        // The received text is kept in whatsapp.db under the number and company.
        Assert.Equal("oi", Scalar("whatsapp.db", "SELECT recebida FROM whatsapp_mensagens WHERE telefone='5511912345678' AND empresa=@e", ("@e", empresa)));
    }

    /// <summary>Posts one UazAPI message from the number and returns the bot's reply that reached the API.</summary>
    private async Task<string> Say(LocalApi api, string empresa, string numero, string text)
    {
        int before;
        // Requests recorded before this message are skipped when the reply is looked up, so an
        // earlier reply to the same number is never taken for this one.
        lock (api.Requests) before = api.Requests.Count;
        var payload = new { EventType = "messages", token = "UTOK" + empresa, message = new { text, id = Name("m"), sender_pn = numero + "@s.whatsapp.net" } };
        Assert.Equal(HttpStatusCode.OK, (await factory.Browser().PostAsJsonAsync("/webhook/whatsapp-uazapi", payload)).StatusCode);
        lock (api.Requests)
            return JsonDocument.Parse(api.Requests.Skip(before).Last(r => r.Path == "/send/text").Body).RootElement.GetProperty("text").GetString();
    }

    /// <summary>
    /// A company whose user writes from a number, with one agent source ("Vendas": valor, data)
    /// read from a SQLite connection holding two sales (100,5 and 200).
    /// </summary>
    private static (string empresa, string login, string numero) AgentCompany(LocalApi api, string celular)
    {
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, celular);
        // Each company gets its own sales database file under the working directory.
        string banco = Path.Combine(AppFactory.WorkDir, Name("vendas") + ".db");
        Exec(banco, "CREATE TABLE vendas(valor REAL, data TEXT); INSERT INTO vendas VALUES(100.5,'2026-01-10'),(200,'2026-02-11');");
        // The connection is named base, which the agent source below refers to, and points at the
        // file through its connection string.
        Exec("Conexoes.db", "INSERT INTO conexoes(nome, empresa, usuario, tipo, cstring) VALUES('base', @e, '', 'sqlite', @c)", ("@e", empresa), ("@c", "XpoProvider=SQLite;Data Source=" + banco));
        // CamposJson gives valor the label "Valor vendido", which the bot lists, while data keeps
        // its own name.
        Exec("Alertas.db", "INSERT INTO FontesDadosAgentes(Empresa, Nome, Conexao, Query, CamposJson, Ativo, CriadoPor) VALUES(@e,'Vendas','base','select * from vendas',@c,'true',@l)",
            ("@e", empresa), ("@c", "[{\"nome\":\"valor\",\"amigavel\":\"Valor vendido\"},{\"nome\":\"data\"}]"), ("@l", login));
        // The returned number is 55 followed by the cell number, so the cell number must come
        // without the country code.
        return (empresa, login, "55" + celular);
    }

    [Fact]
    public async Task An_agent_is_created_over_WhatsApp_after_its_confirmation_and_answers_from_its_connection()
    {
        using var api = Api();
        var (empresa, login, numero) = AgentCompany(api, "11955554444");

        // Each step sends one message and reads the bot's answer: menu, then criar, then the free
        // creation option.
        Assert.Contains("Digite *criar*", await Say(api, empresa, numero, "menu"));
        Assert.Contains("Criar livremente", await Say(api, empresa, numero, "criar"));
        await Say(api, empresa, numero, "1");
        // A free-text goal makes the bot list the source's fields by their labels.
        string campos = await Say(api, empresa, numero, "Quero acompanhar o total vendido");
        Assert.Contains("1. Valor vendido", campos);
        Assert.Contains("Como devo calcular *Valor vendido*", await Say(api, empresa, numero, "1"));
        await Say(api, empresa, numero, "1");
        await Say(api, empresa, numero, "pular");
        // The goal is 100, entered between two skipped steps.
        await Say(api, empresa, numero, "100");
        Assert.Contains("1. Agendar execução", await Say(api, empresa, numero, "pular"));
        await Say(api, empresa, numero, "1");
        await Say(api, empresa, numero, "2");
        // Picking the schedule option and then 2 leads to a fixed time, entered as 08:30.
        await Say(api, empresa, numero, "08:30");
        await Say(api, empresa, numero, "pular");
        await Say(api, empresa, numero, "1");
        // The last answer is the agent's name, after which the bot asks for confirmation.
        string confirmacao = await Say(api, empresa, numero, "Vendas do dia");
        Assert.Contains("Digite *confirmar* para salvar", confirmacao);
        // Nothing is saved in Alertas.db until the user confirms.
        Assert.Null(Scalar("Alertas.db", "SELECT id FROM Alertas WHERE Empresa=@e", ("@e", empresa)));

        string criado = await Say(api, empresa, numero, "confirmar");
        Assert.Contains("🎉 Agente *Vendas do dia* criado com sucesso", criado);
        Assert.Contains("1. Vendas do dia", criado);
        // The agent's settings are kept as JSON in CampoWhats; its main value maps to the valor
        // field.
        var agente = JsonDocument.Parse((string)Scalar("Alertas.db", "SELECT CampoWhats FROM Alertas WHERE Empresa=@e AND Login=@l", ("@e", empresa), ("@l", login))).RootElement;
        Assert.Equal("valor", agente.GetProperty("calculo").GetProperty("mapeamento").GetProperty("Principal").GetString());
        // The 08:30 schedule becomes a Hangfire recurring job with cron "30 08 * * *" (minute,
        // hour), under a key starting with the company name.
        Assert.Equal("30 08 * * *", Scalar("Hangfire.sqlite", "SELECT Value FROM Hash WHERE Key LIKE @k AND Field='Cron'", ("@k", "recurring-job:" + empresa + "_MYBI_AI_MYBI_AI_AGENTE_QUERY_%")));
        Assert.Equal("08:30", Scalar("Alertas.db", "SELECT IntervaloVerificacaoFixo FROM Alertas WHERE Empresa=@e", ("@e", empresa)));

        // The agent runs its source's query on the connection: the sum of the sales against the goal.
        Assert.Contains("Vendas do dia: ValorCalculado >= 100 (300,5 >= 100)", await Say(api, empresa, numero, "1"));
        // Backing out of a deletion with "voltar" leaves no deletion pending.
        Assert.Contains("Deseja excluir definitivamente", await Say(api, empresa, numero, "excluir"));
        // voltar cancels the pending deletion, so the following menu is the ordinary one.
        await Say(api, empresa, numero, "voltar");
        Assert.Contains("Digite *criar*", await Say(api, empresa, numero, "menu"));
    }

    [Fact]
    public async Task A_free_question_is_answered_from_the_data_and_kept_in_the_history()
    {
        using var api = Api();
        var (empresa, _, numero) = AgentCompany(api, "11954543232");
        // perguntar opens a one-off question that runs through the same field, calculation and
        // goal steps without saving an agent.
        Assert.Contains("Pergunta livre", await Say(api, empresa, numero, "perguntar"));
        Assert.Contains("1. Valor vendido", await Say(api, empresa, numero, "Qual o total vendido?"));
        await Say(api, empresa, numero, "1");
        await Say(api, empresa, numero, "1");
        await Say(api, empresa, numero, "pular");
        await Say(api, empresa, numero, "250");
        // With a goal of 250 the answer compares the 300,5 total against it.
        Assert.Contains("(300,5 >= 250)", await Say(api, empresa, numero, "pular"));
        // Each question asked is listed in the history with an H number.
        Assert.Contains("H1. Qual o total vendido?", await Say(api, empresa, numero, "historico"));
        Assert.Contains("Digite *historico*", await Say(api, empresa, numero, "menu"));
        // A goal with a dot as the decimal point is read as written.
        foreach (var texto in new[] { "perguntar", "Qual o total vendido?", "1", "1", "pular", "250.50" }) await Say(api, empresa, numero, texto);
        Assert.Contains("(300,5 >= 250.50)", await Say(api, empresa, numero, "pular"));
    }

    [Fact]
    public async Task A_number_that_picked_a_checklist_talks_to_MyCheckList_until_it_leaves()
    {
        using var api = Api();
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, "11944443333");
        // A message of the form __mychecklist__:<name> puts the number in checklist mode, so even
        // menu is answered by the checklist flow.
        Assert.Contains("checklist", await Say(api, empresa, "5511944443333", "__mychecklist__:Inspecoes"), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("checklist", await Say(api, empresa, "5511944443333", "menu"), StringComparison.OrdinalIgnoreCase);
        // sair leaves checklist mode and brings back the main menu.
        Assert.Contains("Menu principal", await Say(api, empresa, "5511944443333", "sair"));
    }

    [Fact]
    public async Task A_number_unknown_to_the_company_gets_no_answer_but_is_stored()
    {
        using var api = Api();
        string empresa = Company("UazAPI", api, Name("u"), "11911112222");
        // The sender's number matches no user of the company.
        var payload = new { EventType = "messages", token = "UTOK" + empresa, message = new { text = "olá", id = Name("m"), sender_pn = "5521988887777@s.whatsapp.net" } };
        Assert.Equal(HttpStatusCode.OK, (await factory.Browser().PostAsJsonAsync("/webhook/whatsapp-uazapi", payload)).StatusCode);
        Assert.Empty(api.Requests);
        // The message is kept with an empty answer, and nothing is sent.
        Assert.Equal("", Scalar("whatsapp.db", "SELECT resposta FROM whatsapp_mensagens WHERE telefone='5521988887777' AND empresa=@e", ("@e", empresa)));
    }

    [Fact]
    public async Task Meta_webhook_is_verified_by_the_company_token_and_its_messages_are_answered()
    {
        using var api = Api();
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, "11933332222");
        string phoneId = Name("pn");
        // The Meta verify token and phone number id are stored on the company, and both webhook
        // calls are matched against them.
        Exec("Empresas.db", "UPDATE empresas SET metaWebhookVerifyToken=@t, metaPhoneNumberId=@p WHERE empresa=@e", ("@t", "V" + empresa), ("@p", phoneId), ("@e", empresa));
        var client = factory.Browser();

        // A matching verify token gets the hub.challenge value echoed back; any other token gets
        // 401.
        Assert.Equal("4242", await client.GetStringAsync("/webhook/whatsapp-meta?hub.mode=subscribe&hub.verify_token=V" + empresa + "&hub.challenge=4242"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/webhook/whatsapp-meta?hub.mode=subscribe&hub.verify_token=errado&hub.challenge=1")).StatusCode);

        // The company is found by the phone_number_id in the change's metadata, and the message is
        // read from its text body.
        var body = new { entry = new[] { new { id = "waba", changes = new[] { new { field = "messages", value = new {
            metadata = new { phone_number_id = phoneId, display_phone_number = "5511900000000" },
            messages = new[] { new { from = "5511933332222", id = Name("wamid"), type = "text", text = new { body = "menu" } } } } } } } } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/webhook/whatsapp-meta", body)).StatusCode);
        // Polls for up to 100 × 100 ms, as the reply may reach the API after the webhook has
        // already answered.
        for (int i = 0; i < 100 && api.Requests.Count == 0; i++) await Task.Delay(100);
        // The company's integration is UazAPI, so the reply to a Meta message goes out through
        // /send/text.
        var reply = JsonDocument.Parse(api.Single("/send/text").Body).RootElement;
        Assert.Equal("5511933332222", reply.GetProperty("number").GetString());
        Assert.Contains("Menu principal", reply.GetProperty("text").GetString());
    }

    [Fact]
    public async Task ZApi_webhook_keeps_the_payload_of_a_known_instance_and_refuses_others()
    {
        // No server: this test sends nothing out, so the company has empty API addresses.
        string empresa = Company("ZAPI", null);
        string id = Name("msg");
        var client = factory.Browser();
        var payload = new { type = "ReceivedCallback", phone = "5511922221111", messageId = id, text = new { message = "oi" } };

        var refused = new HttpRequestMessage(HttpMethod.Post, "/webhooks/zapi/receive") { Content = JsonContent.Create(payload) };
        // The z-api-token header must equal a company's Z-API instance token, else 401.
        refused.Headers.Add("z-api-token", "desconhecido");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(refused)).StatusCode);

        var accepted = new HttpRequestMessage(HttpMethod.Post, "/webhooks/zapi/receive") { Content = JsonContent.Create(payload) };
        accepted.Headers.Add("z-api-token", "TOK" + empresa);
        var ok = JsonDocument.Parse(await (await client.SendAsync(accepted)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        // An accepted payload is written under log/webhooks-zapi, in a file whose name ends with
        // _<messageId>.json.
        var saved = Assert.Single(Directory.GetFiles(Path.Combine(AppFactory.WorkDir, "log", "webhooks-zapi"), "*_" + id + ".json"));
        Assert.Contains("\"oi\"", File.ReadAllText(saved));
        // This second receiving route refuses a request without the token header.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/WebhookWhats/ReceiveFromZApi", new StringContent("{}"))).StatusCode);
    }

    [Fact]
    public async Task Telegram_delivery_sends_to_the_bot_API_for_a_linked_user()
    {
        using var api = Api();
        // The Telegram bot API address is read from Config.db and points at the local server.
        Exec("Config.db", "INSERT OR REPLACE INTO config(key, value) VALUES('telegramApiUrl', @u)", ("@u", api.Root));
        string login = Name("u");
        string empresa = Company("UazAPI", api, login, "11977776666");
        var store = new TelegramDelivery().Store;
        var bot = store.SaveBot(empresa, "123:ABC", Name("bot"), true);
        store.SaveUser(empresa, login, "Telegram");
        // The link holds a code after start=; binding it to a chat works once and is refused when
        // repeated.
        string code = store.CreateLink(empresa, login).Split("start=")[1];
        Assert.True(store.Bind(bot.Id, code, "987654"));
        Assert.False(store.Bind(bot.Id, code, "987654"));

        // A recipient of the form telegram:<login> sends through the user's bound chat instead of
        // WhatsApp.
        var resp = await factory.Browser().GetAsync(Send(empresa, "telegram:" + login, "Relatório pronto"));
        Assert.Equal("", await resp.Content.ReadAsStringAsync());
        // The message goes to /bot<token>/sendMessage as a form with chat_id and text.
        var sent = api.Single("/bot123:ABC/sendMessage");
        var form = System.Web.HttpUtility.ParseQueryString(sent.Body);
        Assert.Equal("987654", form["chat_id"]);
        Assert.Equal("Relatório pronto", form["text"]);
        var user = store.UserByChat(bot.Id, "987654");
        Assert.Equal(login, user.Login);
        // Address and TryAddress round-trip the bot id and chat id of a bound user.
        Assert.True(TelegramStore.TryAddress(TelegramStore.Address(user), out var b, out var c) && b == bot.Id && c == "987654");
        // Sending from a company other than the bot's returns the refusal text, not a send.
        Assert.Equal("Vínculo Telegram não autorizado para esta empresa/usuário.", await new TelegramDelivery().Send(TelegramStore.Address(user), "x", Name("outra")));
    }

    [Fact]
    public async Task WhatsApp_settings_of_a_company_are_saved_read_back_and_used_for_the_instance_status()
    {
        using var api = Api("{\"instance\":{\"status\":\"connected\",\"profileName\":\"Loja\"},\"status\":{\"connected\":true,\"loggedIn\":true}}");
        string empresa = Name("cfg");
        var admin = LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", ""), ("multi", "true"));
        async Task Save(string token)
        {
            // The URL is escaped before it goes into the form.
            var r = await admin.PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = empresa, qtdusuarios = "5", modulos_aut = "", tipoIntegracaoWhatsApp = "UazAPI", uazapiUrl = Uri.EscapeDataString(api.Root), uazapiInstanceToken = token });
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        }
        (string url, string token) Read()
        {
            // Each read builds a new scope and HttpContext with a fresh ctx item, set on the
            // context accessor before the controller is resolved from services.
            var services = factory.Services.CreateScope().ServiceProvider;
            var http = new DefaultHttpContext { RequestServices = services };
            http.Items["ctx"] = Guid.NewGuid().ToString("N");
            services.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
            var screen = services.GetRequiredService<EmpresasController>();
            screen.ControllerContext = new Microsoft.AspNetCore.Mvc.ControllerContext { HttpContext = http };
            // carrega fills the ViewBag with the company's saved settings, which are read back
            // here.
            screen.carrega(empresa);
            return (screen.ViewBag.uazapiUrl, screen.ViewBag.uazapiInstanceToken);
        }

        await Save("T1");
        Assert.Equal((api.Root, "T1"), Read());
        await Save("T2");
        // A second save replaces the token and keeps the URL.
        var (url, token) = Read();
        Assert.Equal("T2", token);

        // The status call passes the saved URL and token; connected and profileName come from the
        // server's reply.
        var status = JsonDocument.Parse(await (await admin.PostAsJsonAsync("/Empresas/UazapiStatus", new { url, token })).Content.ReadAsStringAsync()).RootElement;
        Assert.True(status.GetProperty("connected").GetBoolean(), status.ToString());
        Assert.Equal("Loja", status.GetProperty("profileName").GetString());
        Assert.Equal("T2", api.Single("/instance/status").Headers["token"]);
    }

    [Fact]
    public async Task A_WhatsApp_token_is_asked_of_the_configured_API()
    {
        using var api = Api("{\"token\":\"TK\"}");
        // A second server answers with a different token, so a request sent to it would show up
        // here.
        using var outra = Api("{\"token\":\"OUTRO\"}");
        string empresa = Name("tk");
        var admin = LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", ""), ("multi", "true"));
        Exec("Config.db", "INSERT OR REPLACE INTO config(key, value) VALUES('whatsappapiurl', @u)", ("@u", api.Root));
        try
        {
            // The address in the request is not the configured one; the token comes from the configured API.
            var geral = await PostJson(admin, "/Configuracoes/gerartoken", new { Nome = "S1", url = outra.Root });
            Assert.Equal("TK", geral.GetProperty("token").GetString());
            var daEmpresa = await PostJson(admin, "/Empresas/gerartoken", new { Nome = "S2", url = outra.Root, vempresa = empresa });
            Assert.Equal("TK", daEmpresa.GetProperty("token").GetString());
            Assert.Equal("POST", api.Single("/api/geral/S1/generate-token").Method);
            Assert.Equal("POST", api.Single("/api/" + empresa + "/S2/generate-token").Method);
            Assert.Empty(outra.Requests);
        }
        finally { Exec("Config.db", "DELETE FROM config WHERE key='whatsappapiurl'"); }
    }

    [Fact]
    public async Task A_voice_message_handed_over_by_a_webhook_is_sent_for_transcription()
    {
        using var api = Api();
        string empresa = Company("UazAPI", api, Name("u"), "11966665555");
        // A ptt mimetype marks the base64 data as a voice message to transcribe.
        var body = new { numero = "5511966665555", mimetype = "ptt", data = new { base64 = Convert.ToBase64String(new byte[] { 79, 103, 103, 83 }) } };
        var response = await factory.Browser().PostAsJsonAsync("/envioWhats?lempresa=" + empresa + "&origemWebhook=meta", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // With no OpenAI key for the company the transcription stops before the (fixed) OpenAI host, and nothing is answered.
        string log = File.ReadAllText(Path.Combine(AppFactory.WorkDir, "log", "log_whats_" + DateTime.Now.ToString("yyyyMM") + ".log"));
        Assert.Contains("TranscreverAudio - OpenAI key não encontrada " + empresa, log);
        Assert.Empty(api.Requests);
    }

    [Fact]
    public async Task A_ZApi_message_posted_to_the_bot_keeps_the_contact_and_is_answered_once()
    {
        using var api = Api();
        string empresa = Company("ZAPI", api, Name("u"), "11947474747");
        // A Z-API ReceivedCallback posted to the bot endpoint, with the company given in the
        // query.
        var payload = new { type = "ReceivedCallback", phone = "5511947474747", senderName = "Ana", messageId = Name("m"), text = new { message = "menu" } };
        Assert.Equal(HttpStatusCode.OK, (await factory.Browser().PostAsJsonAsync("/envioWhats?lempresa=" + empresa, payload)).StatusCode);
        var reply = JsonDocument.Parse(api.Single("/instances/INST/token/TOK" + empresa + "/send-text").Body).RootElement;
        Assert.Contains("Menu principal", reply.GetProperty("message").GetString());
        // The sender's name is kept with the number in whatsapp_contatos.
        Assert.Equal("Ana", Scalar("whatsapp.db", "SELECT nome FROM whatsapp_contatos WHERE telefone='5511947474747'"));
    }

    [Fact]
    public async Task Evolution_send_logs_in_a_user_of_the_external_database()
    {
        using var api = Api();
        string empresa = Company("Evolution", api);
        // The user exists only in the company's external database.
        ExternalUser(empresa, "ana", "pw");
        Exec("Empresas.db", "UPDATE empresas SET whatsappInstanciaKey='EVK' WHERE empresa=@e", ("@e", empresa));
        Exec("Config.db", "INSERT OR REPLACE INTO config(key, value) VALUES('whatsappapiurl', @u)", ("@u", api.Root));
        string url = "/envioWhatsevolution?whatsapp=11987654321&message=Oi&login=ana&lempresa=" + empresa + "&senha=";
        try
        {
            // A wrong password is tried first; the checks below follow it.
            await factory.Browser().GetAsync(url + "errada");
            Assert.Equal(HttpStatusCode.OK, (await factory.Browser().GetAsync(url + "pw")).StatusCode);
            // The message went out through the Evolution instance named after the company.
            Assert.Equal("Oi", JsonDocument.Parse(api.Single("/message/sendText/" + empresa).Body).RootElement.GetProperty("text").GetString());
            // A user of the program's own table, password kept enciphered as the code keeps it, logs in with the password.
            string local = Company("Evolution", api, "bia");
            Exec("Empresas.db", "UPDATE empresas SET whatsappInstanciaKey='EVK' WHERE empresa=@e", ("@e", local));
            // The password is stored through Cifra with an empty second argument, the same call
            // the program uses.
            Exec("User.db", "UPDATE usuarios SET pass=@p WHERE empresa=@e", ("@p", new BaseController().Cifra("pw", "")), ("@e", local));
            Assert.Equal(HttpStatusCode.OK, (await factory.Browser().GetAsync("/envioWhatsevolution?whatsapp=11987654321&message=Oi&login=bia&lempresa=" + local + "&senha=pw")).StatusCode);
        }
        finally { Exec("Config.db", "DELETE FROM config WHERE key='whatsappapiurl'"); }
    }

    [Fact]
    public async Task An_Evolution_message_gets_the_project_menu_and_a_question_exports_the_dashboard_for_the_model()
    {
        using var api = Api();
        string login = Name("u");
        string empresa = Company("Evolution", api, login, "11962626161");
        string modulo = Name("p");
        Exec("Empresas.db", "UPDATE empresas SET whatsappInstanciaKey=@k WHERE empresa=@e", ("@k", "EVK"), ("@e", empresa));
        Exec("Aplicativos.db", "INSERT INTO aplicativos(empresa, modulo, amigavel, tipomodulo) VALUES(@e,@m,'Painel de Vendas','Dashboard Web')", ("@e", empresa), ("@m", modulo));
        // The project has an empty dashboard d1 to export.
        EmptyDashboard(empresa, modulo, "d1");
        Exec("Config.db", "INSERT OR REPLACE INTO config(key, value) VALUES('whatsappapiurl', @u)", ("@u", api.Root));
        async Task<string> Evolution(string text)
        {
            // The request count is taken before posting, so the reply found is the one sent for
            // this message.
            int before = api.Requests.Count;
            var payload = new { data = new { key = new { remoteJid = "5511962626161@s.whatsapp.net" }, message = new { conversation = text } } };
            Assert.Equal(HttpStatusCode.OK, (await factory.Browser().PostAsJsonAsync("/envioWhatsevolution", payload)).StatusCode);
            // Waits up to 100 × 100 ms, as the reply may reach the API after the post has
            // answered.
            for (int i = 0; i < 100 && api.Requests.Count == before; i++) await Task.Delay(100);
            lock (api.Requests) return JsonDocument.Parse(api.Requests.Skip(before).Single(r => r.Path == "/message/sendText/" + empresa).Body).RootElement.GetProperty("text").GetString();
        }
        try
        {
            // The first message is answered with a menu of the company's projects by their
            // friendly names.
            Assert.Contains("1. Painel de Vendas", await Evolution("oi"));
            Assert.Contains("Agora a pergunta que deseja fazer", await Evolution("1"));
            string temp = Fresh("wwwroot", "temp");
            // A question about the chosen project exports its dashboard to a spreadsheet for the
            // model.
            await Evolution("Quanto vendemos?");
            // The export file name is login_module_dashboard_.xlsx, under the temp folder made
            // fresh above.
            Assert.True(File.Exists(Path.Combine(temp, login + "_" + modulo + "_d1_.xlsx")));
        }
        finally { Exec("Config.db", "DELETE FROM config WHERE key='whatsappapiurl'"); }
    }
}
