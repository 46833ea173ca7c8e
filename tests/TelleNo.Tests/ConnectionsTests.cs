using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>Connections, settings, ETL and offline dashboards.</summary>
[Collection("app")]
public class ConnectionsTests
{
    /// <summary>
    /// The shared AppFactory of the "app" collection; xUnit runs the tests of one collection one
    /// after another, so they never hit the same host and stores at the same time.
    /// </summary>
    readonly AppFactory factory;
    public ConnectionsTests(AppFactory factory) => this.factory = factory;

    /// <summary>
    /// A browser with a logged-in context: the context is made the way the program's own jobs
    /// make one (a request scope given to ContextManager), bound to this browser's cookie.
    /// </summary>
    HttpClient Session(string empresa = "EMP1", string login = "adm") =>
        TestSupport.Session(factory, ("login", login), ("adm", "sim"), ("lempresa", empresa), ("modulo", "BI"));

    /// <summary>
    /// Each call makes a new SQLite file in the data folder, named "src_" plus 32 hex digits of a
    /// new GUID, runs the given SQL in it, and returns its full path for use as a connection's
    /// server or datasource.
    /// </summary>
    static string NewSqlite(string sql)
    {
        string file = Path.Combine(AppFactory.DataDir, "src_" + Guid.NewGuid().ToString("N") + ".db");
        Exec(file, sql);
        return file;
    }

    /// <summary>
    /// Returns the first column of every row as text, which is the connection name in the table
    /// that ListagemConexoes returns.
    /// </summary>
    static List<string> Nomes(System.Data.DataTable t) => t.Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();

    // Create, list, edit, test and delete a connection.
    [Fact]
    public async Task Connection_is_created_listed_tested_and_deleted()
    {
        // The default session is user "adm" with the admin flag in company EMP1 and module BI.
        var c = Session();
        string db = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10.5), (2, 20);");
        var conexao = new { nome = "vendas_sqlite", tipo = "sqlite", usuario = "", servidor = db, datasource = "", login = "", senha = "", cstring = "" };

        // btnSalvar reports success in "status"; the whole reply goes into the failure message so
        // a refusal shows its text.
        var saved = await PostJson(c, "/Conexoes/btnSalvar", conexao);
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());

        // The list screen stays behind the licence check (no licence here); its table comes from ListagemConexoes.
        Assert.Contains("vendas_sqlite", Nomes(new ConexoesController().ListagemConexoes("EMP1")));

        // "with { }" makes a copy with the same values, so this second save of the same name goes
        // down the edit path rather than a create.
        var edited = await PostJson(c, "/Conexoes/btnSalvar", conexao with { });
        Assert.True(edited.GetProperty("status").GetBoolean());

        // btntestar reports the result of opening the connection in "bret" and any error text in
        // "cmensagem".
        var tested = await PostJson(c, "/Conexoes/btntestar", conexao);
        Assert.True(tested.GetProperty("bret").GetBoolean(), tested.ToString());

        // The delete route takes the name as "Nome" and replies in "success", unlike the save and
        // test routes.
        var deleted = await PostJson(c, "/Conexoes/fexcluir", new { Nome = "vendas_sqlite", usuario = "" });
        Assert.True(deleted.GetProperty("success").GetBoolean(), deleted.ToString());
        Assert.DoesNotContain("vendas_sqlite", Nomes(new ConexoesController().ListagemConexoes("EMP1")));
    }

    /// <summary>
    /// An empty name is refused before anything is opened, and the message names the missing field.
    /// </summary>
    [Fact]
    public async Task Connection_without_a_name_is_refused()
    {
        var c = Session();
        var r = await PostJson(c, "/Conexoes/btnSalvar", new { nome = "", tipo = "sqlite", servidor = "x.db" });
        Assert.False(r.GetProperty("status").GetBoolean());
        Assert.Contains("NOME", r.GetProperty("message").GetString());
    }

    [Fact]
    public async Task PostgreSql_connection_is_tested_and_a_wrong_password_refused()
    {
        // Start returns null when initdb or pg_ctl cannot be found, so on such a machine the test
        // ends at once and passes without checking anything.
        using var pg = LocalPostgres.Start();
        if (pg == null) return; // no PostgreSQL server binaries on this machine
        var c = Session();
        // The server is given as "host:port" and the database name goes in datasource.
        var conexao = new { nome = "pg", tipo = "postgre", servidor = "127.0.0.1:" + pg.Port, datasource = "postgres", login = "tester", senha = pg.Password, cstring = "" };

        var ok = await PostJson(c, "/Conexoes/btntestar", conexao);
        Assert.True(ok.GetProperty("bret").GetBoolean(), ok.ToString());

        // The same connection with a different password must fail, and the server's own
        // authentication error text has to reach cmensagem.
        var refused = await PostJson(c, "/Conexoes/btntestar", conexao with { senha = "wrong" });
        Assert.False(refused.GetProperty("bret").GetBoolean());
        Assert.Contains("password authentication failed", refused.GetProperty("cmensagem").GetString());

        // A company's connection test gives a password holding a backslash to the server as typed.
        using (var cn = new Npgsql.NpgsqlConnection($"Host=127.0.0.1;Port={pg.Port};Username=tester;Password={pg.Password};Database=postgres")) { cn.Open(); new Npgsql.NpgsqlCommand(@"alter user tester password 'pw\x'", cn).ExecuteNonQuery(); }
        // With the password now holding a backslash, the assertion expects oschema to return an
        // empty string for this connection string.
        Assert.Equal("", new EmpresasController().oschema($@"Host=127.0.0.1;Port={pg.Port};Username=tester;Password=pw\x;Database=postgres", "postgre"));
    }

    // A connection given as a string with no XpoProvider is opened through the provider it
    // implies (here PostgreSQL, on a closed port); a SQLite file that is no database and a provider
    // with no driver here are refused.
    [Fact]
    public async Task Connection_string_and_a_file_that_is_no_database_fail_the_test()
    {
        var c = Session();
        // FreePort gives a port with nothing listening, so the connection can only fail; the error
        // text naming Npgsql shows the PostgreSQL driver was picked from the string's form.
        string cstring = "Host=127.0.0.1;Port=" + FreePort() + ";Username=tester;Password=errada;Database=postgres";
        var pg = await PostJson(c, "/Conexoes/btntestar", new { nome = "pg_string", tipo = "postgre", servidor = "", datasource = "", login = "", senha = "x", cstring });
        Assert.False(pg.GetProperty("bret").GetBoolean());
        Assert.Contains("Npgsql", pg.GetProperty("cmensagem").GetString());

        string texto = Path.Combine(AppFactory.DataDir, Name("texto") + ".db");
        // The text is long enough to fill SQLite's header, so opening it ends in SQLite's "file is
        // not a database" error.
        File.WriteAllText(texto, "isto não é um banco de dados, só um texto comprido o bastante para o cabeçalho do SQLite");
        var arquivo = await PostJson(c, "/Conexoes/btntestar", new { nome = "texto", tipo = "sqlite", servidor = texto, datasource = "", login = "", senha = "x", cstring = "" });
        Assert.False(arquivo.GetProperty("bret").GetBoolean());
        Assert.Contains("file is not a database", arquivo.GetProperty("cmensagem").GetString());

        // No DB2 driver is present, so the refusal names the XpoProvider it would need.
        var db2 = await PostJson(c, "/Conexoes/btntestar", new { nome = "db2", tipo = "db2", servidor = "127.0.0.1:1", datasource = "banco", login = "u", senha = "x", cstring = "" });
        Assert.False(db2.GetProperty("bret").GetBoolean());
        Assert.Contains("XpoProvider DB2", db2.GetProperty("cmensagem").GetString());
    }

    // The rows and columns of a connection as the dictionary screen reads them (CSV export).
    [Fact]
    public async Task Rows_and_columns_of_a_connection_are_read()
    {
        // The saved connection "cli" is looked up by the dictionary screen through the id query
        // parameter.
        var c = Session();
        string db = NewSqlite("create table clientes (codigo integer, nome text); insert into clientes values (7, 'Ana'), (8, 'Rui');");
        // Here the SQLite path goes in datasource with servidor empty, and the CSV read still
        // finds the file.
        await PostJson(c, "/Conexoes/btnSalvar", new { nome = "cli", tipo = "sqlite", usuario = "", servidor = "", datasource = db, login = "", senha = "", cstring = "" });
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "EMP1", "intranet"));
        Fresh("temp");

        // opcao=csv makes the screen run tsql on the connection and answer with a text/csv body
        // whose first line holds the column names.
        var r = await c.GetAsync("/Configuracoesdicionarioweb/Configuracoesdicionarioweb?id=cli&opcao=csv&tsql=" + Uri.EscapeDataString("select codigo, nome from clientes order by codigo"));
        string csv = await r.Content.ReadAsStringAsync();
        Assert.Equal("text/csv", r.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("codigo,nome", csv);
        Assert.Contains("7,Ana", csv);
        Assert.Contains("8,Rui", csv);
    }

    /// <summary>
    /// An .xlsx upload lands in the company's upload folder, and an Excel connection can be tested
    /// against a sheet in it only if that sheet exists.
    /// </summary>
    [Fact]
    public async Task Excel_file_is_uploaded_for_a_connection_and_other_files_refused()
    {
        var c = Session();
        var wb = new NPOI.XSSF.UserModel.XSSFWorkbook();
        var sheet = wb.CreateSheet("Plan1");
        sheet.CreateRow(0).CreateCell(0).SetCellValue("produto");
        sheet.CreateRow(1).CreateCell(0).SetCellValue("Caneta");
        using var ms = new MemoryStream();
        // The workbook is written into the memory stream, which is then sent as the "file" part of
        // a multipart form.
        wb.Write(ms, true);
        var form = new MultipartFormDataContent { { new ByteArrayContent(ms.ToArray()), "file", "produtos.xlsx" } };
        var up = await (await c.PostAsync("/Conexoes/Upload", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(up.GetProperty("status").GetBoolean(), up.ToString());
        // The upload keeps the file name it was sent with; reopening it checks the cell survived
        // the trip unchanged.
        string arquivo = Path.Combine(AppFactory.WorkDir, "EMP1", "upload", "produtos.xlsx");
        using (var lido = new NPOI.XSSF.UserModel.XSSFWorkbook(arquivo))
            Assert.Equal("Caneta", lido.GetSheet("Plan1").GetRow(1).GetCell(0).StringCellValue);

        var tested = await PostJson(c, "/Conexoes/btntestar", new { nome = "planilha", tipo = "excel", servidor = arquivo, datasource = "Plan1", login = "", senha = "", cstring = "" });
        Assert.True(tested.GetProperty("bret").GetBoolean(), tested.ToString());
        // The workbook has only Plan1, so naming Plan9 must make the test fail.
        var semAba = await PostJson(c, "/Conexoes/btntestar", new { nome = "planilha", tipo = "excel", servidor = arquivo, datasource = "Plan9", login = "", senha = "", cstring = "" });
        Assert.False(semAba.GetProperty("bret").GetBoolean(), semAba.ToString());

        // Xml and csv files are read from the company's upload folder by their names, as the dashboards read them; a file beside the folder is refused.
        foreach (var (tipo, conteudo) in new[] { ("xml", "<Produtos><Produto><nome>Caneta</nome></Produto></Produtos>"), ("csv", "produto;valor" + Environment.NewLine + "Caneta;2") })
        {
            var envio = new MultipartFormDataContent { { new StringContent(conteudo), "file", "produtos." + tipo } };
            Assert.True((await (await c.PostAsync("/Conexoes/Upload", envio)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetBoolean());
            // For xml and csv the server field is just the file name, resolved inside the upload
            // folder; datasource ";" is the csv separator and linhainicial the first line read.
            var lido = await PostJson(c, "/Conexoes/btntestar", new { nome = "produtos", tipo, servidor = "produtos." + tipo, datasource = ";", linhainicial = "1", login = "", senha = "", cstring = "" });
            Assert.True(lido.GetProperty("bret").GetBoolean(), lido.ToString());
            // The file is written one level up from the upload folder, so "../fora" names a real
            // file and the refusal comes from the path check, not a missing file.
            File.WriteAllText(Path.Combine(AppFactory.WorkDir, "EMP1", "fora." + tipo), conteudo);
            var fora = await PostJson(c, "/Conexoes/btntestar", new { nome = "produtos", tipo, servidor = "../fora." + tipo, datasource = ";", linhainicial = "1", login = "", senha = "", cstring = "" });
            Assert.Equal("Caminho inválido!", fora.GetProperty("cmensagem").GetString());
        }

        // A shell-script extension is refused by Upload with status false.
        var refused = await (await c.PostAsync("/Conexoes/Upload", new MultipartFormDataContent { { new StringContent("x"), "file", "script.sh" } })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(refused.GetProperty("status").GetBoolean());
    }

    // A JSON API that wants a header of its own (an API key) and no bearer token.
    [Fact]
    public async Task Json_connection_with_a_header_and_no_token_is_tested()
    {
        using var api = LocalApi.Json((req, _) => req.Headers["X-Api-Key"] == "k1" ? (200, "[{\"id\":1}]") : (401, "{}"));
        var r = await PostJson(Session(), "/Conexoes/btntestar", new { nome = "api_chave", tipo = "json", servidor = api.Url, datasource = "", login = "", senha = "x", cstring = "", parameters = "", pheader = "X-Api-Key,k1", bget = true });
        Assert.True(r.GetProperty("bret").GetBoolean(), r.ToString());
    }

    [Fact]
    public async Task MongoDb_endpoint_is_parsed_before_connecting()
    {
        var c = Session();
        // A server written as a URL with an http scheme is refused by the check on the server text
        // before any driver connection is tried.
        var r = await PostJson(c, "/Conexoes/btntestar", new { nome = "m", tipo = "mongodb", servidor = "http://db.local:27017", datasource = "vendas", login = "", senha = "", cstring = "pedidos", parameters = "" });
        Assert.False(r.GetProperty("bret").GetBoolean());
        Assert.Contains("Servidor MongoDB inválido", r.GetProperty("cmensagem").GetString());
    }

    // Reading a MongoDB connection reaches the driver. No MongoDB server runs here: a local
    // server answers the driver's handshake with wire version 0, and the driver's own refusal comes back.
    [Fact]
    public async Task MongoDb_connection_is_read_through_the_driver()
    {
        // Port 0 lets the system pick a free loopback port, read back from LocalEndpoint below.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // The handshake reply claims a maximum wire version of 0, which the driver refuses as too
        // old.
        byte[] hello = new BsonDocument { { "ok", 1 }, { "ismaster", true }, { "maxWireVersion", 0 }, { "minWireVersion", 0 } }.ToBson();
        // The loop has no exit; it ends when a read fails after the client or listener closes, and
        // the discarded task holds that exception.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var header = new byte[16];
            while (true) // the handshake and the heartbeat each get that reply (OP_REPLY: length, id, responseTo, opCode 1, flags, cursor, start, count, document)
            {
                // Every message starts with a 16-byte header whose first int32 is the total
                // length; the rest of the request is read and dropped.
                stream.ReadExactly(header);
                stream.ReadExactly(new byte[BitConverter.ToInt32(header, 0) - 16]);
                var reply = new BinaryWriter(stream);
                // The reply length is 36 header bytes (16 message header, 4 flags, 8 cursor, 4
                // start, 4 count) plus the document, and responseTo copies the request id from
                // offset 4 so the driver matches it to its call.
                reply.Write(36 + hello.Length); reply.Write(0); reply.Write(BitConverter.ToInt32(header, 4)); reply.Write(1); reply.Write(0); reply.Write(0L); reply.Write(0); reply.Write(1); reply.Write(hello);
            }
        });
        string servidor = "127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var r = await PostJson(Session(), "/Conexoes/btntestar", new { nome = "m", tipo = "mongodb", servidor, datasource = "vendas", login = "", senha = "x", cstring = "pedidos", parameters = "" });
        // The listener stops only after the reply, so the driver's handshake has been answered
        // before the socket goes away.
        listener.Stop();
        Assert.False(r.GetProperty("bret").GetBoolean());
        // The driver's exception type and message, with the server address, are passed through
        // into cmensagem.
        Assert.Contains("MongoIncompatibleDriverException: Server at " + servidor + " reports wire version 0", r.GetProperty("cmensagem").GetString());
    }

    // Settings are saved by their screens and read back.
    [Fact]
    public async Task Email_settings_are_saved_and_read_back()
    {
        var c = Session();
        // dados is a "||"-joined list; the assertions below show server first, port third,
        // password fourth and the SSL flag last.
        var r = await PostJson(c, "/Configuracoes/SalvarAparencia?acao=email", new { dados = "smtp.test||bi@test.local||2525||segredo||Relatório||true" });
        Assert.True(r.GetProperty("sucesso").GetBoolean(), r.ToString());
        var b = new BaseController();
        // Settings are rows of the config table in the SQLite store reached by fconexaoc, read
        // back by key with le_config.
        var config = b.ExecutaSQLDataTable("select * from config", b.fconexaoc(), "sqlite");
        Assert.Equal("smtp.test", b.le_config("eservidor", config));
        Assert.Equal("2525", b.le_config("eporta", config));
        Assert.Equal("true", b.le_config("ssl", config));

        // The screen leaves the password field empty; saved so, the stored password stays.
        var screen = TestSupport.Controller<ConfiguracoesController>(factory, "GET", "", ("login", "adm"), ("adm", "sim"), ("lempresa", "EMP1"));
        // The Email screen never sends the stored password back to the page; ViewData["esenha"] is
        // empty even though "segredo" is saved.
        Assert.Equal("", (string)((Microsoft.AspNetCore.Mvc.ViewResult)screen.Email()).ViewData["esenha"]);
        // The fourth field is empty here, and the stored password must still read "segredo"
        // afterwards.
        r = await PostJson(c, "/Configuracoes/SalvarAparencia?acao=email", new { dados = "smtp.test||bi@test.local||2525||||Relatório||true" });
        Assert.True(r.GetProperty("sucesso").GetBoolean(), r.ToString());
        config = b.ExecutaSQLDataTable("select * from config", b.fconexaoc(), "sqlite");
        Assert.Equal("segredo", b.le_config("esenha", config));
    }

    [Fact]
    public void Appearance_screen_preselects_the_saved_language()
    {
        // The controller is made with the same session values as Session uses, without going
        // through HTTP.
        var screen = TestSupport.Controller<ConfiguracoesController>(factory, "GET", "", ("login", "adm"), ("adm", "sim"), ("lempresa", "EMP1"));
        // The language row is written straight into Config.db; the finally block removes it so
        // later tests see no saved language.
        Exec("Config.db", "insert or replace into config (key, value) values ('language', 'en')");
        try
        {
            // Aparencia puts a SelectList of languages in ViewData["language"]; exactly one item
            // must be marked selected.
            var idiomas = (Microsoft.AspNetCore.Mvc.Rendering.SelectList)((Microsoft.AspNetCore.Mvc.ViewResult)screen.Aparencia()).ViewData["language"]!;
            Assert.Equal("en", idiomas.Single(i => i.Selected).Value);
        }
        finally { Exec("Config.db", "delete from config where key = 'language'"); }
    }

    [Fact]
    public async Task User_settings_are_saved_for_adm_and_refused_to_others()
    {
        // The form sends an empty password field alongside the display name and e-mail.
        var form = new MultipartFormDataContent { { new StringContent("Administrador"), "nomeamigavel" }, { new StringContent("adm@test.local"), "email" }, { new StringContent(""), "password" } };
        var ok = await (await Session().PostAsync("/ConfiguracoesUsuario/salvar", form)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(ok.GetProperty("success").GetBoolean(), ok.ToString());
        // The display name is stored in modulos.ini under key "adm_amigavel" in section "geral".
        Assert.Equal("Administrador", new BaseController().read(AppFactory.WorkDir + "/modulos.ini", "adm_amigavel", "", "geral"));

        // A session logged in as a user other than "adm" is refused with success false.
        var refused = await (await Session(login: "joao").PostAsync("/ConfiguracoesUsuario/salvar", new MultipartFormDataContent { { new StringContent("x"), "nomeamigavel" } })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(refused.GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task Dashboard_colour_palette_is_saved_and_read_back()
    {
        var c = Session();
        Fresh("TXTs"); // the installation's settings folder, not made yet on a fresh start
        // The palette goes in as a name and an array of colours.
        var saved = await PostJson(c, "/ConfiguracoesDashboardWeb/SalvarPaletaCores", new { nomePaleta = "Marca", cores = new[] { "#112233", "#445566" } });
        Assert.True(saved.GetProperty("success").GetBoolean(), saved.ToString());
        var paletas = await (await c.PostAsync("/ConfiguracoesDashboardWeb/ObtenhaPaletasCores", null)).Content.ReadAsStringAsync();
        // ObtenhaPaletasCores lists each palette as the name, "!", then its colours joined by "-".
        Assert.Contains("Marca!#112233-#445566", paletas);
    }

    // A palette read from a file is kept on a fresh install too.
    [Fact]
    public async Task Dashboard_colour_palette_from_a_file_is_saved()
    {
        var c = Session();
        Fresh("TXTs");
        // The uploaded file holds colours separated by ";", and the palette name comes from the
        // query string.
        var envio = new MultipartFormDataContent { { new StringContent("#ff8800;#884400"), "arquivo", "morno.txt" } };
        Assert.True((await (await c.PostAsync("/ConfiguracoesDashboardWeb/SalvarArquivoPaletaCores?nome=Morno", envio)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        // The ";" list from the file comes back in the same name!colour-colour form as a palette
        // saved from the screen.
        Assert.Contains("Morno!#ff8800-#884400", await (await c.PostAsync("/ConfiguracoesDashboardWeb/ObtenhaPaletasCores", null)).Content.ReadAsStringAsync());
    }

    // A project duplicated into another company gets its files there, and the user who duplicated it is authorised there.
    [Fact]
    public async Task Project_duplicated_into_another_company_takes_its_files_and_user_there()
    {
        // The source and target companies and the copy's name all come from Name, so no other test
        // shares them.
        string origem = Name("EMPD"), destino = Name("EMPD"), copia = Name("m");
        var c = Session(origem);
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, origem, "intranet", "BI"));
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, origem, "files"));
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, destino));
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, origem, "files", "anexo_BI_1.txt"), "x");
        // Registers the BI module for the source company in Aplicativos.db.
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo) values (@e, 'BI')", ("@e", origem));

        // dados is "target company||copy name".
        var r = await PostJson(c, "/ConfiguracoesDashboardWeb/duplicar", new { dados = destino + "||" + copia });
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        // The attachment "anexo_BI_1.txt" is renamed with the copy's name in place of the module,
        // under the target company's files folder.
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, destino, "files", "anexo_" + copia + "_1.txt")));
        // One authorisation row must exist in Usuarios_Projetos.db for "adm" on the copy in the
        // target company.
        Assert.Equal(1L, Scalar("Usuarios_Projetos.db", "select count(*) from autorizados where usuario='adm' and projeto=@p and empresa=@e", ("@p", copia), ("@e", destino)));
    }

    [Fact]
    public async Task Report_settings_are_saved_with_their_query_and_authorised_users()
    {
        // dados is "$$"-joined; its first field is the project name and its last the
        // comma-separated users; the route replies success in "type".
        var r = await PostJson(Session("EMP6"), "/ConfiguracoesRelatorio/Salvar", new { dados = "Vendas$$Relatório de vendas$$2$$$$Comercial$$ana,rui", tsql = "select 1 as total" });
        Assert.True(r.GetProperty("type").GetBoolean(), r.ToString());
        // The query text is written to TXTs/<project>/odbc.memo under the company folder.
        Assert.Equal("select 1 as total", File.ReadAllText(Path.Combine(AppFactory.WorkDir, "EMP6", "TXTs", "Vendas", "odbc.memo")).Trim());
        var b = new BaseController();
        var autorizados = b.ExecutaSQLDataTable("select usuario from autorizados where projeto='Vendas' and empresa='EMP6' order by usuario", b.fconexaoup(), "sqlite");
        // Both users named in the last field get an authorisation row for the project, read back
        // in name order.
        Assert.Equal(new[] { "ana", "rui" }, autorizados.Rows.Cast<System.Data.DataRow>().Select(x => x[0].ToString()));
    }

    [Fact]
    public async Task Report_settings_refuse_a_project_name_outside_its_folder()
    {
        // A project name that climbs out of the folder with "../" is refused with a message about
        // the application name.
        var r = await PostJson(Session(), "/ConfiguracoesRelatorio/Salvar", new { dados = "../fora$$Vendas$$1$$$$grupo", tsql = "select 1" });
        Assert.False(r.GetProperty("type").GetBoolean());
        Assert.Contains("Nome de aplicativo", r.GetProperty("message").GetString());
    }

    // An ETL task is defined, run by EtlJobService through Hangfire, and its rows arrive.
    [Fact]
    public async Task Etl_task_copies_rows_from_one_connection_into_another()
    {
        // Saves an ETL definition between two SQLite files, runs it at once through Hangfire and
        // checks the target rows.
        var c = Session();
        string origem = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10.5), (2, 20), (3, 7);");
        // "select 1;" only creates an empty SQLite file for the target database.
        string destino = NewSqlite("select 1;");
        var etl = new { Nome = "etl_vendas", TipoOrigem = "sqlite", StrOrigem = "Data Source=" + origem, TipoDestino = "sqlite", StrDestino = "Data Source=" + destino, NomeTabela = "vendas_copia", QueryExtracao = "select id, valor from vendas", QueryCreate = "CREATE TABLE vendas_copia (id INT, valor FLOAT)", NomesNumericos = "decimal,numeric,int,double" };

        // GerarCreateTable builds a CREATE statement from the extraction query's columns, so it
        // must mention "valor".
        var create = await PostJson(c, "/ConfiguracoesETL/GerarCreateTable", etl);
        Assert.Contains("valor", create.GetProperty("create").GetString());
        // RecriarTabela runs QueryCreate against the target, so vendas_copia exists before the job
        // loads into it.
        Assert.True((await PostJson(c, "/ConfiguracoesETL/RecriarTabela", etl)).GetProperty("success").GetBoolean());
        Assert.True((await PostJson(c, "/ConfiguracoesETL/SalvarETL", etl)).GetProperty("success").GetBoolean());
        var loaded = await c.GetFromJsonAsync<JsonElement>("/ConfiguracoesETL/CarregarETL?nome=etl_vendas");
        Assert.Equal("vendas_copia", loaded.GetProperty("dados").GetProperty("NomeTabela").GetString());

        var run = await PostJson(c, "/ConfiguracoesETL/ExecutarAgora", new { Nome = "etl_vendas" });
        Assert.True(run.GetProperty("success").GetBoolean(), run.ToString());
        // The job runs in the background, so the count is polled; the three source rows give 3 and
        // their values 10.5 + 20 + 7 give the 37.5 checked next.
        Assert.Equal(3L, await WaitFor(() => ScalarOrNull(destino, "select count(*) from vendas_copia"), 3L));
        Assert.Equal(37.5, Convert.ToDouble(ScalarOrNull(destino, "select sum(valor) from vendas_copia")));

        // A source row that the target's key refuses fails the load after its delete ran; the rows loaded before stay.
        Exec(destino, "create unique index ix_vendas_copia_id on vendas_copia (id)");
        // Two source rows now share id 5, so the second insert breaks the new unique index.
        Exec(origem, "delete from vendas; insert into vendas values (5, 1), (5, 2);");
        // ExecutarAgora returns the Hangfire job id, used to watch that job's state history for
        // "Failed".
        var falha = (await PostJson(c, "/ConfiguracoesETL/ExecutarAgora", new { Nome = "etl_vendas" })).GetProperty("jobId").GetString();
        Assert.Equal(true, await WaitFor(() => Hangfire.JobStorage.Current.GetMonitoringApi().JobDetails(falha).History.Any(h => h.StateName == "Failed"), true));
        // The count stays 3, so the three rows left from the previous load are still there after
        // the failed run.
        Assert.Equal(3L, ScalarOrNull(destino, "select count(*) from vendas_copia"));
    }

    [Fact]
    public async Task Etl_delete_filter_must_be_a_where_clause()
    {
        // A full DELETE statement in QueryDeletar is refused; the message asks for a WHERE clause.
        var r = await PostJson(Session(), "/ConfiguracoesETL/SalvarETL", new { Nome = "x", NomeTabela = "t", QueryDeletar = "delete from t" });
        Assert.False(r.GetProperty("success").GetBoolean());
        Assert.Contains("WHERE", r.GetProperty("message").GetString());
    }

    // The ERP-offline sync job, as Hangfire runs it, against a local server answering as Beltaro's API.
    [Fact]
    public async Task Erp_offline_schedule_syncs_the_endpoint_into_the_offline_database()
    {
        using var api = LocalApi.Start(_ => ("application/xml", "<Resposta><Produto><codigoproduto>1</codigoproduto><nome>Caneta</nome></Produto><Produto><codigoproduto>2</codigoproduto><nome>Lápis</nome></Produto></Resposta>"));
        var c = Session("EMP2");
        // The integration settings of company EMP2 must be saved first; the schedule route depends
        // on them.
        Assert.True((await PostJson(c, "/Conexoes/SalvarConfigBeltaro", new { endpoint = api.Url, usuario = "u", senha = "s", portal = "P1", chave = "K1", grupo = "" })).GetProperty("success").GetBoolean());
        // The cron "0 3 * * *" means daily at 03:00, so the run below only happens because
        // ExecutarAgoraErpOffline triggers it.
        var saved = await PostJson(c, "/Conexoes/SalvarAgendamentoErpOffline", new { Provider = "beltaro", EndpointKey = "produtos", Cron = "0 3 * * *", ParametersJson = "{}" });
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());
        string id = saved.GetProperty("id").GetString();

        var run = await PostJson(c, "/Conexoes/ExecutarAgoraErpOffline", new { Id = id });
        Assert.True(run.GetProperty("status").GetBoolean(), run.ToString());
        // The first schedule sync's status and row count are polled until they read "completed:2",
        // one row per Produto.
        var status = await WaitFor(async () =>
        {
            var s = await c.GetFromJsonAsync<JsonElement>("/Conexoes/StatusAgendamentosErpOffline?provider=beltaro");
            return s.GetProperty("scheduleSyncs").EnumerateArray().Select(x => x.GetProperty("Status").GetString() + ":" + x.GetProperty("RowCount").GetInt32()).FirstOrDefault();
        }, "completed:2");
        Assert.Equal("completed:2", status);
        // Exactly one request reached the API, and its body names the products endpoint.
        Assert.Contains("<Name>BeltaroProdutos</Name>", api.Requests.Single().ToString());
        var tables = await c.GetFromJsonAsync<JsonElement>("/Conexoes/ListarTabelasErpOffline?provider=beltaro");
        // The synced rows land in a table of the offline database listed by
        // ListarTabelasErpOffline.
        Assert.Contains("erp_beltaro_produtos", tables.GetProperty("tables").EnumerateArray().Select(t => t.GetString()));
    }

    // The JSON-connection sync job reads a paged local API into the connection's SQLite copy.
    [Fact]
    public async Task Json_connection_sync_job_loads_every_page()
    {
        using var api = LocalApi.Start(req =>
        {
            // A request without a page parameter counts as page 1.
            int page = int.Parse(req.QueryString["page"] ?? "1");
            // Page 1 returns two items, page 2 one, any later page an empty array, each wrapped
            // under "data".
            string itens = page == 1 ? "[{\"id\":1,\"nome\":\"A\"},{\"id\":2,\"nome\":\"B\"}]" : page == 2 ? "[{\"id\":3,\"nome\":\"C\"}]" : "[]";
            return ("application/json", "{\"data\":" + itens + "}");
        });
        var c = Session("EMP4");
        // ItemsPath "data" finds the rows, "page" and "size" carry paging from page 1 with 2 per
        // page, "id" is the key, and zero delay and retries keep the job short.
        string options = "{\"Enabled\":true,\"ItemsPath\":\"data\",\"PageParameter\":\"page\",\"FirstPage\":1,\"PageSizeParameter\":\"size\",\"PageSize\":2,\"KeyField\":\"id\",\"DelayMilliseconds\":0,\"Retries\":0}";
        var saved = await PostJson(c, "/Conexoes/btnSalvar", new { nome = "api_itens", tipo = "json", usuario = "", servidor = api.Url + "itens", datasource = "", login = "", senha = "", cstring = "", parameters = "", bget = true, json_options = options });
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());

        // An empty Cron with ExecutarAgora true runs the sync at once; this route replies in "ok".
        var run = await PostJson(c, "/Conexoes/SalvarAgendamentoJson", new { Nome = "api_itens", Usuario = "", Cron = "", EmailLog = "", ExecutarAgora = true });
        Assert.True(run.GetProperty("ok").GetBoolean(), run.ToString());
        var done = await WaitFor(async () =>
        {
            var st = await c.GetFromJsonAsync<JsonElement>("/Conexoes/StatusAgendamentoJson?nome=api_itens");
            // Done means status "completed" with processedRows 3, the two rows of page 1 plus the
            // one of page 2.
            return st.GetProperty("status").GetString() + ":" + st.GetProperty("processedRows").GetInt32();
        }, "completed:3");
        Assert.Equal("completed:3", done);
        Assert.Equal(2, api.Requests.Count(r => r.ToString().Contains("/itens?"))); // the short second page ends the paging
    }

    [Fact]
    public async Task Erp_offline_schedule_needs_a_configured_integration()
    {
        // No integration settings were saved for EMP3, so the schedule is refused.
        var r = await PostJson(Session("EMP3"), "/Conexoes/SalvarAgendamentoErpOffline", new { Provider = "beltaro", EndpointKey = "produtos", Cron = "0 3 * * *" });
        Assert.False(r.GetProperty("status").GetBoolean());
    }

    /// <summary>
    /// Calls read until it returns a value equal to expected or the time runs out, waiting 250 ms
    /// between reads, about 120 reads over 30 seconds; it returns the last value read so a
    /// timed-out assertion shows what was actually seen.
    /// </summary>
    static async Task<object> WaitFor(Func<Task<object>> read, object expected, int seconds = 30)
    {
        object last = null;
        // The delay runs only after a read that did not match, since a match breaks out first.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (Equals(last = await read(), expected)) break;
        return last;
    }

    // The offline package of a dashboard is scheduled, generated by gera_offline as Hangfire runs it, and listed.
    [Fact]
    public async Task Offline_package_of_a_dashboard_is_generated_and_listed()
    {
        var c = Session("EMP5");
        // The extract fills its source through the saved connection "cli".
        await PostJson(c, "/Conexoes/btnSalvar", new { nome = "cli", tipo = "sqlite", usuario = "", servidor = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10), (2, 32.5)"), datasource = "", login = "", senha = "", cstring = "" });
        string pasta = Path.Combine(AppFactory.WorkDir, "EMP5", "intranet", "BI", "DashboardWeb");
        Directory.CreateDirectory(pasta);
        // Builds a dashboard with one SQL source "vendas_ds" on connection "cli" and one custom
        // query named "consulta", saved as painel.xml.
        var painel = new DevExpress.DashboardCommon.Dashboard();
        var fonte = new DevExpress.DashboardCommon.DashboardSqlDataSource("vendas_ds", "cli") { ComponentName = "sqlDataSource1" };
        fonte.Queries.Add(new DevExpress.DataAccess.Sql.CustomSqlQuery("consulta", "select id, valor from vendas"));
        painel.DataSources.Add(fonte);
        painel.SaveToXml(Path.Combine(pasta, "painel.xml"));
        // The offline configuration screen lists the sources found in the saved dashboard.
        Assert.Contains("vendas_ds", await c.GetStringAsync("/ConfigDashbWebOffline/ConfigDashbWebOffline"));

        // Saves tab "painel" with vendas_ds marked for offline use and dhoras 3, which registers
        // the recurring job.
        var r = await PostJson(c, "/ConfigDashbWebOffline/salvar_aba", new { aba = "painel", loffline = "vendas_ds", dhoras = "3", ahoras = "" });
        Assert.True(r.GetProperty("status").GetBoolean(), r.ToString());
        // The recurring job's id is company, module and tab joined by "_", and TriggerJob runs it
        // now instead of at its hour.
        Hangfire.RecurringJob.TriggerJob("EMP5_BI_painel");
        // The extract is named after the query and the tab, "consulta_painel.dat", in the module's
        // dados_offline folder.
        string extrato = Path.Combine(AppFactory.WorkDir, "EMP5", "intranet", "BI", "dados_offline", "consulta_painel.dat");
        object Lidas()
        {
            // Any error while the file is missing or half written gives null, so WaitFor simply
            // reads again.
            try { return string.Join(";", Linhas(extrato)); }
            catch (Exception) { return null; } // not (fully) written yet
        }
        // The expected value joins the two extracted lines with ";".
        Assert.Equal("1 10;2 32.5", await WaitFor(Lidas, "1 10;2 32.5"));

        string tela = await c.GetStringAsync("/ConfigDashbWebOffline/ConfigDashbWebOffline?aba=painel");
        // The screen reopened for this tab shows it selected, the chosen source and the saved
        // hour.
        Assert.Contains("<option value=\"painel\" selected=\"selected\">", tela);
        Assert.Contains("vendas_ds", tela);
        Assert.Contains("value=\"3\"", tela);
        // A save with no interval keeps the schedule file, with the daily hour written just before.
        await PostJson(c, "/ConfigDashbWebOffline/salvar_aba", new { aba = "painel", loffline = "vendas_ds", dhoras = "4" });
        Assert.Contains("value=\"4\"", await c.GetStringAsync("/ConfigDashbWebOffline/ConfigDashbWebOffline?aba=painel"));

        // Taken off the list, a source gets back the items and lookups bound to its "_offline"
        // copy, beside a parameter whose static list names no source.
        File.WriteAllText(Path.Combine(pasta, "painel2.xml"), "<Dashboard><DataSources><SqlDataSource Name=\"vendas\" ComponentName=\"ds1\"><Connection Name=\"cli\" FromAppConfig=\"true\" /></SqlDataSource></DataSources>" +
            "<Parameters><Parameter Name=\"s\"><StaticListLookUpSettings /></Parameter><Parameter Name=\"p\"><DynamicListLookUpSettings DataSourceName=\"vendas_offline\" /></Parameter></Parameters><Items><Grid ComponentName=\"grid1\" DataSource=\"vendas_offline\" /></Items></Dashboard>");
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "EMP5", "TXTs"));
        // This ini entry maps the offline copy "vendas_offline" of tab painel2 back to component
        // "ds1".
        File.AppendAllText(Path.Combine(AppFactory.WorkDir, "EMP5", "TXTs", "config_EMP5.ini"), "BI_painel2_vendas_offline = ds1\n");
        // An empty loffline takes every source off the offline list for painel2.
        await PostJson(c, "/ConfigDashbWebOffline/salvar_aba", new { aba = "painel2", loffline = "", dhoras = "", ahoras = "" });
        var revertido = System.Xml.Linq.XDocument.Load(Path.Combine(pasta, "painel2.xml"));
        // The grid and the dynamic lookup both point to "ds1" again, read through the ini entry.
        Assert.Equal("ds1 ds1", revertido.Descendants("Grid").Single().Attribute("DataSource").Value + " " + revertido.Descendants("DynamicListLookUpSettings").Single().Attribute("DataSourceName").Value);
    }

    // A dashboard holding a group (an item without a data source) and a static-list parameter
    // has its grid and its parameter's lookup turned to the extract, which is named after the query.
    [Fact]
    public async Task Offline_package_redirects_the_grid_and_parameter_of_a_dashboard_with_a_group()
    {
        var c = Session("EMP7");
        await PostJson(c, "/Conexoes/btnSalvar", new { nome = "cli", tipo = "sqlite", usuario = "", servidor = NewSqlite("create table vendas (id integer, valor real); insert into vendas values (1, 10)"), datasource = "", login = "", senha = "", cstring = "" });
        string pasta = Path.Combine(AppFactory.WorkDir, "EMP7", "intranet", "BI", "DashboardWeb");
        Directory.CreateDirectory(pasta);
        string arquivo = Path.Combine(pasta, "painel.xml");
        var painel = new DevExpress.DashboardCommon.Dashboard();
        var fonte = new DevExpress.DashboardCommon.DashboardSqlDataSource("vendas_ds", "cli") { ComponentName = "sqlDataSource1" };
        fonte.Queries.Add(new DevExpress.DataAccess.Sql.CustomSqlQuery("consulta", "select id, valor from vendas"));
        painel.DataSources.Add(fonte);
        painel.SaveToXml(arquivo);
        var xml = System.Xml.Linq.XDocument.Load(arquivo);
        // Adds a static-list parameter and a dynamic-list parameter bound to the SQL source's
        // "consulta" query.
        xml.Root!.Add(System.Xml.Linq.XElement.Parse("<Parameters><Parameter Name=\"s\"><StaticListLookUpSettings /></Parameter><Parameter Name=\"p\"><DynamicListLookUpSettings DataSourceName=\"sqlDataSource1\" DataMember=\"consulta\" ValueMember=\"id\" /></Parameter></Parameters>"));
        // The group has no data source of its own, and the grid sits inside it through
        // ParentContainer.
        xml.Root.Element("Items")!.Add(System.Xml.Linq.XElement.Parse("<Group ComponentName=\"group1\" Name=\"Grupo\" />"),
            System.Xml.Linq.XElement.Parse("<Grid ComponentName=\"grid1\" Name=\"Vendas\" DataSource=\"sqlDataSource1\" DataMember=\"consulta\" ParentContainer=\"group1\" />"));
        xml.Save(arquivo);

        // The job does nothing while another run holds its lock, so it is run until it has done its work.
        object Ligacoes()
        {
            // Calls the extract step directly with the dashboard file, source, user, tab, company,
            // module, work folder and extract folder.
            BIWeb.gera_offline.extractdatasourc(arquivo, "vendas_ds", "adm", "painel", "EMP7", "BI", AppFactory.WorkDir, Path.Combine(AppFactory.WorkDir, "EMP7", "intranet", "BI", "dados_offline"));
            var lido = System.Xml.Linq.XDocument.Load(arquivo);
            return lido.Descendants("Grid").Single().Attribute("DataSource")?.Value + " " + lido.Descendants("DynamicListLookUpSettings").Single().Attribute("DataSourceName")?.Value;
        }
        // Grid and lookup both end up on "consulta_offline", the query's name plus "_offline".
        Assert.Equal("consulta_offline consulta_offline", await WaitFor(Ligacoes, "consulta_offline consulta_offline"));

        // An object source on a json connection with a body is refreshed by POST with the rows the API answers.
        using var api = LocalApi.Json((_, _) => (200, "[{\"codigo\":1,\"item\":\"Parafuso\"}]"));
        string itens = Name("itens");
        // A json connection with the parameters "q=1" is written straight into Conexoes.db under a
        // generated name.
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, usuario, tipo, servidor, datasource, login, senha, parameters) values ($n, 'EMP7', 'adm', 'json', $s, '', '', '', 'q=1')", ("$n", itens), ("$s", api.Url + "dados"));
        // le_objetos returns the API's rows as a table, so the first row's "item" column is the
        // answered value.
        Assert.Equal("Parafuso", BIWeb.gera_offline.le_objetos(itens, "", "EMP7", "BI", "adm", "painel", "atualizar").Rows[0]["item"]);
        // The parameters "q=1" were sent as the POST body {"q":"1"}.
        Assert.Equal("POST {\"q\":\"1\"}", api.Requests[0].Method + " " + api.Requests[0].Body);
    }

    [Fact]
    public async Task Offline_tab_with_a_path_is_refused()
    {
        // A tab name holding a path is refused with status false.
        var r = await PostJson(Session("EMP5"), "/ConfigDashbWebOffline/salvar_aba", new { aba = "../x", loffline = "", dhoras = "", ahoras = "" });
        Assert.False(r.GetProperty("status").GetBoolean());
    }

    // A dashboard reading a Bling connection whose authorisation is flagged expired shows its reconnect alert to an admin.
    [Fact]
    public async Task Reconnect_status_lists_an_expired_integration_the_dashboard_uses()
    {
        var c = Session("EMP6");
        // A connection of the integration's type is inserted for EMP6, and the dashboard below
        // reads from it.
        Exec("Conexoes.db", "insert into conexoes (nome, empresa, usuario, tipo) values ('bling_vendas', 'EMP6', '', 'Bling')");
        string pasta = Path.Combine(AppFactory.WorkDir, "EMP6", "intranet", "BI", "DashboardWeb");
        Directory.CreateDirectory(pasta);
        var painel = new DevExpress.DashboardCommon.Dashboard();
        painel.DataSources.Add(new DevExpress.DashboardCommon.DashboardSqlDataSource("vendas_ds", "bling_vendas"));
        painel.SaveToXml(Path.Combine(pasta, "painel.xml"));
        var bc = new BaseController();
        string txts = bc.mpath("EMP6") + "/TXTs/";
        Directory.CreateDirectory(txts);
        // The re-authorisation flag is written enciphered into the company's config ini.
        bc.cwrite(txts + "config_EMP6.ini", "mkt-bling-reauthrequired", bc.Cifra("true", ""), txts);

        var status = await GetJson(c, "/Conexoes/StatusReconexaoDashboard?dashboardId=painel");
        // Exactly one alert comes back, with the provider name in lower case.
        Assert.Equal("bling", Assert.Single(status.GetProperty("alerts").EnumerateArray()).GetProperty("provider").GetString());
    }

    /// <summary>The first value, or null while the statement fails (its table not made yet).</summary>
    static object ScalarOrNull(string file, string sql)
    {
        // Only SQLite errors become null; any other exception still fails the test.
        try { return Scalar(file, sql); } catch (SqliteException) { return null; }
    }

    /// <summary>
    /// Same polling as the asynchronous overload, for a read that does no awaiting.
    /// </summary>
    static async Task<object> WaitFor(Func<object> read, object expected, int seconds = 30)
    {
        object last = null;
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (Equals(last = read(), expected)) break;
        return last;
    }
}


/// <summary>A throwaway PostgreSQL cluster on 127.0.0.1 with password authentication, for the connection tests.</summary>
sealed class LocalPostgres : IDisposable
{
    /// <summary>
    /// The port is chosen in Start and fixed by the init accessor.
    /// </summary>
    public int Port { get; private init; }
    /// <summary>
    /// A new random password per cluster: "pw" followed by 8 hex digits of a GUID.
    /// </summary>
    public string Password { get; } = "pw" + Guid.NewGuid().ToString("N")[..8];
    string dir;

    /// <summary>
    /// Looks for the named server program in /usr/local/bin, then /usr/bin, then the bin folder of
    /// each version under /usr/lib/postgresql, returning the first path found or null.
    /// </summary>
    static string Bin(string name)
    {
        foreach (var d in new[] { "/usr/local/bin", "/usr/bin" }.Concat(Directory.Exists("/usr/lib/postgresql") ? Directory.GetDirectories("/usr/lib/postgresql").Select(v => v + "/bin") : []))
            if (File.Exists(Path.Combine(d, name))) return Path.Combine(d, name);
        return null;
    }

    /// <summary>
    /// PostgreSQL refuses to run initdb and the server as root, so under root each command goes
    /// through runuser as the postgres account; a non-zero exit throws with the standard error
    /// text.
    /// </summary>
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
        // Null from either lookup makes Start return null, and the caller skips the test.
        string initdb = Bin("initdb"), pgctl = Bin("pg_ctl");
        if (initdb == null || pgctl == null) return null;
        int port = TestSupport.FreePort();
        var pg = new LocalPostgres { Port = port, dir = Path.Combine(Path.GetTempPath(), "pg-" + Guid.NewGuid().ToString("N")) };
        Directory.CreateDirectory(pg.dir);
        // initdb reads the superuser password from this file, so no password passes on the command
        // line.
        File.WriteAllText(pg.dir + "/pw", pg.Password);
        // The folder is opened to every user, since under root the programs run as the postgres
        // account and must write the data, log and socket there.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(pg.dir, (UnixFileMode)0x1FF);
        // Creates the cluster with superuser "tester" and scram-sha-256, so connections must give
        // the right password.
        Run(initdb, $"-D {pg.dir}/data -U tester --pwfile={pg.dir}/pw --auth=scram-sha-256");
        Run(pgctl, $"-D {pg.dir}/data -l {pg.dir}/log -w -o \"-p {port} -k {pg.dir} -c listen_addresses=127.0.0.1\" start");
        return pg;
    }

    public void Dispose()
    {
        // An immediate stop skips a clean shutdown; failures in stopping or deleting are swallowed
        // so cleanup never fails a test.
        try { Run(Bin("pg_ctl"), $"-D {dir}/data -m immediate -w stop"); } catch { }
        try { Directory.Delete(dir, true); } catch { }
    }
}
