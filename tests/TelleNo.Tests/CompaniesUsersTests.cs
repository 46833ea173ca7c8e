/*
 * Drives the company, user, profile, group, application, schedule, administration, help,
 * custom-component and log features of the running program, through two kinds of call. One kind is
 * an HTTP request from a client that carries a session. The other calls a controller action
 * directly on a request built with session values, then reads its ViewResult, its ViewData or its
 * rendered HTML. Each test seeds rows straight into the program's database files or folders under
 * AppFactory's directories. It acts through the program and then checks the effect with Scalar or
 * the file system. Tests take their companies, users and applications from Name, so rows left by
 * earlier tests do not meet their assertions.
 */
using System.Net;
using System.Net.Http.Json;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// Companies, users, profiles, groups, applications, scheduling, administration and help, through
/// the started program. A session is made as the login makes it (context values bound to this
/// browser's cookie), and the requests carry it as a browser tab does (X-Ctx and the cookie).
/// </summary>
[Collection("app")]
public class CompaniesUsersTests
{
    /// <summary>
    /// Shared by every test class in the "app" collection through xUnit's collection fixture, so
    /// rows and folders written under its directories outlive each test.
    /// </summary>
    private readonly AppFactory factory;

    public CompaniesUsersTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>A browser logged in with the given session values.</summary>
    private HttpClient LoggedIn(params (string key, string value)[] values) => Session(factory, values);

    /// <summary>
    /// A controller of the started program on a request of its own with the given session, as MVC
    /// makes it; for screens, which stop at the licence check (no licence file here) over HTTP.
    /// </summary>
    private T Screen<T>(string query, params (string key, string value)[] values) where T : Microsoft.AspNetCore.Mvc.Controller =>
        Controller<T>(factory, "GET", query, values);

    /// <summary>
    /// Session of the login "adm" with the adm flag and multi set, and with criadoem stamped now in
    /// round-trip format. An empty empresa leaves lempresa blank, and query is appended to the
    /// built request, for example "?login=x" so a screen reads another user's row.
    /// </summary>
    private T AdminScreen<T>(string empresa = "", string query = "") where T : Microsoft.AspNetCore.Mvc.Controller =>
        Screen<T>(query, ("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"), ("criadoem", DateTime.Now.ToString("o")));

    /// <summary>
    /// The same administrator session as AdminScreen, carried over HTTP; it sets no criadoem value.
    /// </summary>
    private HttpClient Admin(string empresa = "") =>
        LoggedIn(("login", "adm"), ("adm", "sim"), ("lempresa", empresa), ("multi", "true"));

    [Fact]
    public async Task Companies_are_created_listed_edited_and_deleted()
    {
        var client = Admin();
        string empresa = Name("emp");
        // Saving a name that has no row yet creates the company and, as the next assertion checks,
        // its intranet folder under the work directory.
        var created = await Json(await client.PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = empresa, qtdusuarios = "5", modulos_aut = "" }));
        Assert.True(created.GetProperty("success").GetBoolean(), created.ToString());
        Assert.True(Directory.Exists(Path.Combine(AppFactory.WorkDir, empresa, "intranet")));

        var screen = AdminScreen<EmpresasController>();
        Assert.Contains("<td>" + empresa + "</td>", await Render(screen, screen.Listar(""), "Listar"));
        // A logo stored as "./..." is a file under the web root (here the shipped catalog file).
        string comLogo = Name("logo");
        Exec("User.db", "insert into usuarios (usuario, logo) values (@u, './js/ComponentesIA_Metadata.json')", ("@u", comLogo));
        // The ?login query makes the screen look up this user's row, so the logo read is the one
        // just inserted.
        var logoScreen = AdminScreen<EmpresasController>("", "?login=" + comLogo);
        logoScreen.Listar("");
        // Worked case: the stored "./js/ComponentesIA_Metadata.json" comes back as
        // "~/js/ComponentesIA_Metadata.json", with the leading dot replaced by the app-root tilde.
        Assert.Equal("~/js/ComponentesIA_Metadata.json", logoScreen.ViewData["imgUsuarioImageUrl"]);

        // Saving the same name again edits the row instead of creating one: qtdusuarios goes from
        // "5" to "9" and the answer carries the saved message.
        var edited = await Json(await client.PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = empresa, qtdusuarios = "9", modulos_aut = "" }));
        Assert.Equal("Salvo com sucesso!", edited.GetProperty("erromsg").GetString());
        // The count is compared as the string "9" because it was posted as text and Scalar returns
        // it as stored.
        Assert.Equal("9", Scalar("Empresas.db", $"select qtdusuarios from empresas where empresa='{empresa}'"));

        var deleted = await Json(await client.PostAsJsonAsync("/Empresas/fexcluir", new { Nome = empresa }));
        // The delete answer is read under the key "Sucess", unlike the "success" key of the save
        // answer.
        Assert.True(deleted.GetProperty("Sucess").GetBoolean(), deleted.ToString());
        Assert.Null(Scalar("Empresas.db", $"select empresa from empresas where empresa='{empresa}'"));
    }

    [Fact]
    public async Task Duplicating_a_company_copies_its_rows_to_the_new_one()
    {
        string origem = Name("emp"), nova = Name("emp");
        // The source company gets one row in each of the three stores, so each store's copy can be
        // checked separately under the new name.
        Exec("Empresas.db", "insert into empresas (empresa, qtdusuarios) values (@e, '7')", ("@e", origem));
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo) values (@e, 'vendas')", ("@e", origem));
        Exec("User.db", "insert into usuarios (usuario, empresa) values ('ana', @e)", ("@e", origem));
        var done = await Json(await Admin().PostAsJsonAsync("/Empresas/btnduplicar", new { txtNomeEmpresa = origem, duplicarempresa = nova }));
        Assert.True(done.GetProperty("success").GetBoolean(), done.ToString());
        Assert.Equal("7", Scalar("Empresas.db", "select qtdusuarios from empresas where empresa=@e", ("@e", nova)));
        Assert.Equal("vendas", Scalar("Aplicativos.db", "select modulo from aplicativos where empresa=@e", ("@e", nova)));
        Assert.Equal("ana", Scalar("User.db", "select usuario from usuarios where empresa=@e", ("@e", nova)));
    }

    [Fact]
    public async Task Meta_account_status_and_template_test_go_up_to_the_graph_api()
    {
        var client = Admin();
        // A Phone Number ID with a letter is refused before any outside call is made.
        var badId = await Json(await client.PostAsJsonAsync("/Empresas/StatusContaMeta", new { phoneNumberId = "12a", accessToken = "t" }));
        Assert.Equal("Phone Number ID inválido (apenas números)", badId.GetProperty("erro").GetString());

        // graph.facebook.com is fixed in the code: the call is made and refused (no token, or no network here).
        var status = await Json(await client.PostAsJsonAsync("/Empresas/StatusContaMeta", new { phoneNumberId = "123", accessToken = "invalid", apiVersion = "v23.0" }));
        Assert.False(status.GetProperty("ok").GetBoolean());
        Assert.NotEqual("", status.GetProperty("erro").GetString());

        // A four-digit test number is refused with the message asking for the area code.
        var shortNumber = await Json(await client.PostAsJsonAsync("/Empresas/TestarTemplateMeta", new { phoneNumberId = "123", accessToken = "t", numeroTeste = "9999" }));
        Assert.Equal("Informe o número de teste com DDD (ex: 62999998888).", shortNumber.GetProperty("erro").GetString());

        // A new browser has no session, so the configuration check refuses it before looking at
        // the fields.
        var anonymous = await Json(await factory.Browser().PostAsJsonAsync("/Empresas/StatusContaMeta", new { phoneNumberId = "123", accessToken = "t" }));
        Assert.Equal("Sem permissão para a configuração geral", anonymous.GetProperty("erro").GetString());
    }

    [Fact]
    public async Task Meta_receipts_are_recorded_updated_and_listed_per_company()
    {
        string empresa = Name("emp");
        // The receipts store is opened by connection string on whatsapp.db in the data directory,
        // and the tests write to it through MetaStatusStore without going through HTTP.
        string db = "Data Source=" + Path.Combine(AppFactory.DataDir, "whatsapp.db");
        // Records a sent reply whose response JSON carries the message id wamid.1; the status
        // update below looks the record up by that id.
        TelleNo.Services.MetaStatusStore.RegistrarEnvioDeResposta(db, "{\"messages\":[{\"id\":\"wamid.1\"}]}", empresa, "5562999998888", "teste", "template", "oi", null);
        // Updates the same wamid.1 record to failed with its error code, so the listing shows one
        // updated receipt, not two.
        TelleNo.Services.MetaStatusStore.AtualizarStatus(db, "wamid.1", "failed", "", "131026", "undeliverable", empresa, "5562999998888", null);

        // An empty status returns the failed receipt, and the fresh company name makes a total of
        // exactly 1 possible.
        var recibos = await Json(await Admin().PostAsJsonAsync("/Empresas/ListarRecibosWhats", new { empresa, status = "", dias = 7, pagina = 1 }));
        Assert.Equal(1, recibos.GetProperty("total").GetInt32());
        var r = recibos.GetProperty("registros")[0];
        Assert.Equal("failed", r.GetProperty("status").GetString());
        Assert.Equal("131026", r.GetProperty("erroCodigo").GetString());

        // A user whose session company is "outra" asks for another company's receipts and is
        // refused.
        var other = await Json(await LoggedIn(("login", "u1"), ("lempresa", "outra")).PostAsJsonAsync("/Empresas/ListarRecibosWhats", new { empresa, dias = 7, pagina = 1 }));
        Assert.Equal("Sem permissão para consultar esta empresa", other.GetProperty("erro").GetString());

        // Without a session the answer still has a total, which is 0, next to the refusal message.
        var anonymous = await Json(await factory.Browser().PostAsJsonAsync("/Empresas/ListarRecibosWhats", new { empresa, dias = 7, pagina = 1 }));
        Assert.Equal(0, anonymous.GetProperty("total").GetInt32());
        Assert.Equal("Sem permissão para consultar esta empresa", anonymous.GetProperty("erro").GetString());
    }

    [Fact]
    public async Task Image_and_logo_of_two_companies_with_one_file_name_stay_apart()
    {
        // The upload actions write into wwwroot/images under the work directory, so the folder
        // must exist first.
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "wwwroot", "images"));
        // The same check runs for the company image and the logo, each storing its file name in
        // its own column.
        foreach (var (acao, coluna) in new[] { ("SalvarImagemEmpresa", "imagemempresa"), ("SalvarLogotipoEmpresa", "logotipoempresa") })
        {
            string a = Name("emp"), b = Name("emp");
            foreach (var (empresa, bytes) in new[] { (a, new byte[] { 1 }), (b, new byte[] { 2 }) })
            {
                // Both companies upload a file called logo.png with different single bytes, 1 for
                // a and 2 for b.
                var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "logo.png" } };
                Assert.True((await Json(await Admin().PostAsync($"/Empresas/{acao}?empresa={empresa}", form))).GetProperty("ok").GetBoolean());
            }
            // The name stored for company a must still point at byte 1 after b's upload, so b's
            // file was saved under a different name.
            string arquivo = (string)Scalar("Empresas.db", $"select {coluna} from empresas where empresa=@e", ("@e", a));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(AppFactory.WorkDir, "wwwroot", "images", arquivo)));
        }
    }

    [Fact]
    public async Task Only_adm_deletes_a_company_and_names_are_checked()
    {
        // The adm flag alone is not enough: only the login "adm" itself, as Admin uses, may delete
        // a company.
        var user = await Json(await LoggedIn(("login", "joao"), ("adm", "sim")).PostAsJsonAsync("/Empresas/fexcluir", new { Nome = "x" }));
        Assert.Equal("Somente usuário ADM pode excluir empresa!", user.GetProperty("Message").GetString());
        // A space in the name fails the letters-and-digits rule.
        var bad = await Json(await Admin().PostAsJsonAsync("/Empresas/SalvarEmpresa", new { txtNomeEmpresa = "a b", modulos_aut = "" }));
        Assert.Equal("Nome da empresa somente pode conter letras e numeros, sem acentos ou espaços!", bad.GetProperty("erromsg").GetString());
    }

    /// <summary>The user form's "$$"-joined fields, in the order UsuariosController.salvar reads them.</summary>
    private static string Dados(string usuario, string empresa, string senha, string inativo = "")
    {
        // Forty-six fields, all empty except login (0), full name (1), company (2), password (3),
        // field 5 set to "nao" and the inactive flag (43).
        var campos = new string[46];
        Array.Fill(campos, "");
        campos[0] = usuario; campos[1] = "Nome " + usuario; campos[2] = empresa; campos[3] = senha; campos[5] = "nao"; campos[43] = inativo;
        // For example Dados("u1", "e1", "x") gives "u1$$Nome u1$$e1$$x$$$$nao$$…", with 45
        // separators in all.
        return string.Join("$$", campos);
    }

    [Fact]
    public async Task Users_are_created_listed_edited_blocked_and_deleted()
    {
        string empresa = Name("emp");
        string usuario = Name("u");
        var client = Admin(empresa);

        var created = await Json(await client.PostAsJsonAsync("/Usuarios/salvar", new { dados = Dados(usuario, empresa, "Senha@123") }));
        Assert.True(created.GetProperty("Status").GetBoolean(), created.ToString());
        // The stored pass differs from the plain password, but BaseController.decifrar turns it
        // back into "Senha@123", so the value is reversible.
        string senha = (string)Scalar("User.db", $"select pass from usuarios where usuario='{usuario}'");
        Assert.NotEqual("Senha@123", senha);
        Assert.Equal("Senha@123", new BaseController().decifrar(senha));

        var screen = AdminScreen<UsuariosController>(empresa);
        var list = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(screen.Listar(empresa));
        // TableData's Nome column holds the login.
        Assert.Contains(((System.Data.DataTable)list.ViewData["TableData"]).Rows.Cast<System.Data.DataRow>(), r => (string)r["Nome"] == usuario);
        Assert.Contains("<td>" + usuario + "</td>", await Render(screen, list, "Listar"));
        // With a link token the list is answered as JSON.
        var tokenScreen = AdminScreen<UsuariosController>(empresa, "?token=" + Uri.EscapeDataString(new BaseController().Cifra(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "")));
        // The response body is replaced with a MemoryStream because with a token Listar writes
        // JSON straight to the response instead of returning a view.
        var body = new MemoryStream();
        tokenScreen.HttpContext.Response.Body = body;
        tokenScreen.Listar(empresa);
        Assert.Contains(System.Text.Json.JsonDocument.Parse(body.ToArray()).RootElement.EnumerateArray(), u => u.GetProperty("login").GetString() == usuario);
        // Once at least one company row exists, listing with no company asked for selects a real
        // company, not the "Selecione uma empresa" placeholder.
        Exec("Empresas.db", "insert into empresas (empresa) values (@e)", ("@e", empresa));
        var semEmpresa = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<UsuariosController>().Listar(""));
        Assert.NotEqual("Selecione uma empresa", ((List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>)semEmpresa.ViewData["ddlNomeEmpresa"]).Single(i => i.Selected).Value);

        // Saving an existing login with an empty password is an edit, so it is accepted, unlike a
        // new user without a password. Here it sets inativo to "sim".
        var blocked = await Json(await client.PostAsJsonAsync("/Usuarios/salvar", new { dados = Dados(usuario, empresa, "", "sim") }));
        Assert.Equal("Usuario alterado com sucesso!", blocked.GetProperty("Message").GetString());
        Assert.Equal("sim", Scalar("User.db", $"select inativo from usuarios where usuario='{usuario}'"));

        // fexcluir is no route; the users' API (a token file of its own in tv/) deletes.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/Usuarios/fexcluir", new { Nome = usuario })).StatusCode);
        string token = Name("tk");
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "tv"));
        // Token file in tv/ named by the token, with an [api] section giving the company, the
        // login "adm" encrypted by clsCrypto and an empty senha.
        File.WriteAllLines(Path.Combine(AppFactory.WorkDir, "tv", token), new[] { "[api]", "lempresa = " + empresa, "login = " + new BaseController().clsCrypto("adm", true), "senha = " });
        string viaApi = Name("u");
        var api = await client.PostAsJsonAsync("/Usuarios/Apiusuario", new { token, nome = viaApi, empresa, senha = "Senha@123", adm = "sim", grupousuario = "G1", whatsapp = "5562999998888", multi = "true", projetosautorizados = "vendas,compras" });
        Assert.Equal("Usuário adicionado com sucesso!", await api.Content.ReadAsStringAsync());
        // The four columns are joined with '|' so one scalar compares adm, grupousuario, whatsapp
        // and multi together.
        Assert.Equal("sim|G1|5562999998888|true", Scalar("User.db", $"select adm||'|'||grupousuario||'|'||whatsapp||'|'||multi from usuarios where usuario='{viaApi}'"));
        // With the permissions flag the API answers the projects the user is authorised for.
        Assert.Equal("vendas,compras", await (await client.PostAsJsonAsync("/Usuarios/Apiusuario", new { token, nome = viaApi, empresa, permissoes = "sim" })).Content.ReadAsStringAsync());
        // The API deletes the user made through the form earlier, not only users it created
        // itself.
        var deleted = await client.PostAsJsonAsync("/Usuarios/Apiusuario", new { token, nome = usuario, empresa, excluir = "sim" });
        Assert.Equal("Usuário excluído!", await deleted.Content.ReadAsStringAsync());
        Assert.Null(Scalar("User.db", $"select usuario from usuarios where usuario='{usuario}'"));
    }

    [Fact]
    public void Bulk_permissions_list_the_company_modules_and_groups()
    {
        string empresa = Name("emp");
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo, lstgrupo) values (@e, 'vendas', 'Comercial')", ("@e", empresa));
        // With "" the session company's modules and groups fill the lists.
        var screen = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<UsuariosController>(empresa).PermissoesLote(""));
        Assert.Contains("vendas", ((List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>)screen.ViewData["modulos_autl"]).Select(i => i.Value));
        Assert.Contains("Comercial", ((Microsoft.AspNetCore.Mvc.Rendering.MultiSelectList)screen.ViewData["lstgrupo"]).Select(i => i.Value));
        string outra = Name("emp");
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo, lstgrupo) values (@e, 'compras', 'Suprimentos')", ("@e", outra));
        // Naming another company switches the lists to that company's modules.
        var trocada = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<UsuariosController>(empresa).PermissoesLote(outra));
        Assert.Contains("compras", ((List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>)trocada.ViewData["modulos_autl"]).Select(i => i.Value));
    }

    [Fact]
    public async Task User_form_refuses_empty_login_weak_password_and_new_user_without_password()
    {
        var client = Admin("emp1");
        var empty = await Json(await client.PostAsJsonAsync("/Usuarios/salvar", new { dados = Dados("", "emp1", "Senha@123") }));
        // An empty login equals the unset client login, which the form keeps reserved.
        Assert.Equal("Nome de usuário reservado, não pode ser utilizado!", empty.GetProperty("Message").GetString());
        // "123" has fewer than eight characters, so it fails the password rule.
        var weak = await Json(await client.PostAsJsonAsync("/Usuarios/salvar", new { dados = Dados(Name("u"), "emp1", "123") }));
        Assert.StartsWith("A senha deve ter ao menos 8 caracteres", weak.GetProperty("Message").GetString());
        // A new login with an empty password is refused, although the same empty password was
        // accepted as an edit above.
        var noPassword = await Json(await client.PostAsJsonAsync("/Usuarios/salvar", new { dados = Dados(Name("u"), "emp1", "") }));
        Assert.Equal("Informe uma senha para o novo usuário.", noPassword.GetProperty("Message").GetString());
    }

    [Fact]
    public async Task Profiles_and_groups_are_saved_read_back_and_deleted()
    {
        string empresa = Name("emp");
        var client = Admin(empresa);
        // The comma-separated usuarios "ana,bia" are stored as one perfil row per user, hence the
        // count of 2 below.
        Assert.True((await Json(await client.PostAsJsonAsync("/CadastroPerfis/btnSalvar", new { perfil = "vendas", usuarios = "ana,bia", projetos = "p1" }))).GetProperty("Success").GetBoolean());
        var screen = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<CadastroPerfisController>(empresa).CadastroPerfis("vendas"));
        Assert.Contains("vendas", ((Microsoft.AspNetCore.Mvc.Rendering.SelectList)screen.ViewData["lstperfil"]).Select(i => i.Value));
        Assert.Equal(2L, Scalar("perfil.db", $"select count(*) from perfil where empresa='{empresa}' and perfil='vendas' and usuario in ('ana','bia')"));
        // Deleting by profile name removes all of that profile's rows for the session company,
        // leaving a count of 0.
        Assert.True((await Json(await client.PostAsJsonAsync("/CadastroPerfis/btnExcluir", new { perfil = "vendas" }))).GetProperty("Success").GetBoolean());
        Assert.Equal(0L, Scalar("perfil.db", $"select count(*) from perfil where empresa='{empresa}'"));

        Assert.True((await Json(await client.PostAsJsonAsync("/CadastroGrupos/btnAdicionar", new { nome = "Financeiro" }))).GetProperty("success").GetBoolean());
        // A second add with the same group name is refused with a message naming the group.
        var again = await Json(await client.PostAsJsonAsync("/CadastroGrupos/btnAdicionar", new { nome = "Financeiro" }));
        Assert.Equal("Grupo 'Financeiro' já existe.", again.GetProperty("message").GetString());
        Assert.Contains("Financeiro", await client.GetStringAsync("/CadastroGrupos/ListarGrupos"));
        Assert.True((await Json(await client.PostAsJsonAsync("/CadastroGrupos/btnExcluir", new { nome = "Financeiro" }))).GetProperty("success").GetBoolean());
        Assert.DoesNotContain("Financeiro", await client.GetStringAsync("/CadastroGrupos/ListarGrupos"));
    }

    [Fact]
    public async Task Profiles_of_a_company_named_with_an_apostrophe_are_listed()
    {
        // A company name containing an apostrophe must still let the saved profile show up in the
        // list.
        string empresa = Name("d'avila");
        Assert.True((await Json(await Admin(empresa).PostAsJsonAsync("/CadastroPerfis/btnSalvar", new { perfil = "vendas", usuarios = "ana", projetos = "p1" }))).GetProperty("Success").GetBoolean());
        var screen = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<CadastroPerfisController>(empresa).CadastroPerfis(""));
        Assert.Contains("vendas", ((Microsoft.AspNetCore.Mvc.Rendering.SelectList)screen.ViewData["lstperfil"]).Select(i => i.Value));
        string comLogo = Name("logo");
        Exec("User.db", "insert into usuarios (usuario, logo) values (@u, './js/ComponentesIA_Metadata.json')", ("@u", comLogo));
        var logoScreen = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<CadastroPerfisController>(empresa, "?login=" + comLogo).CadastroPerfis(""));
        Assert.Equal("~/js/ComponentesIA_Metadata.json", logoScreen.ViewData["imgUsuarioImageUrl"]);
    }

    [Fact]
    public async Task Applications_are_created_opened_and_deleted()
    {
        string empresa = Name("emp");
        string app = Name("app");
        var client = Admin(empresa);
        // The type "Dashboard Web" becomes the folder DashboardWeb, holding dashboard1.xml under
        // company/intranet/app.
        var created = await Json(await client.PostAsJsonAsync("/Aplicativos/fnovo", new { Nome = app, tipoApp = "Dashboard Web" }));
        Assert.True(created.GetProperty("sucesso").GetBoolean(), created.ToString());
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, empresa, "intranet", app, "DashboardWeb", "dashboard1.xml")));
        var twice = await Json(await client.PostAsJsonAsync("/Aplicativos/fnovo", new { Nome = app, tipoApp = "Dashboard Web" }));
        Assert.Equal("Projeto já existente!", twice.GetProperty("mensagem").GetString());

        // recarrega returns the company's applications as a DataTable; the new app is found in any
        // column of a row.
        var apps = AdminScreen<ViewAplicativosController>(empresa).recarrega(empresa, "adm");
        Assert.Contains(apps.Rows.Cast<System.Data.DataRow>(), r => r.ItemArray.Contains(app));
        var view = AdminScreen<ViewAplicativosController>(empresa);
        Assert.Contains(app, await Render(view, view.ViewAplicativos(empresa), "ViewAplicativos"));
        var screen = AdminScreen<AplicativosController>(empresa);
        Assert.Contains("<h1>Aplicativos</h1>", await Render(screen, screen.Aplicativos(empresa), "Aplicativos"));
        // Opened with no company asked for and none stored as the last one, the session's company stays.
        Exec("Empresas.db", "insert or ignore into empresas (empresa) values ('emp1'), (@e)", ("@e", empresa));
        Screen<AplicativosController>("", ("login", Name("u")), ("adm", "sim"), ("lempresa", empresa), ("multi", "true")).Aplicativos(null);
        Assert.Equal(empresa, ContextManager.GetValue("lempresa"));

        // The application import and the dashboards import no longer share one route.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/ViewAplicativos/importar", new MultipartFormDataContent { { new StringContent("x"), "f", "nada.txt" } })).StatusCode);
        var pacote = new MemoryStream();
        // leaveOpen is true so pacote can still be read after the outer archive is disposed.
        using (var fora = new System.IO.Compression.ZipArchive(pacote, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var dentro = new System.IO.Compression.ZipArchive(fora.CreateEntry(app + ".zip").Open(), System.IO.Compression.ZipArchiveMode.Create))
        using (var xml = new StreamWriter(dentro.CreateEntry("DashboardWeb/importado.xml").Open()))
            xml.Write("<Dashboard />");
        var importado = await Json(await client.PostAsync("/ViewAplicativos/importar", new MultipartFormDataContent { { new ByteArrayContent(pacote.ToArray()), "f", "pacote.zip" } }));
        Assert.True(importado.GetProperty("ok").GetBoolean(), importado.ToString());
        // The inner archive's name sets the application folder, and the file lands under the
        // session company's intranet.
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, empresa, "intranet", app, "DashboardWeb", "importado.xml")));

        var deleted = await Json(await client.PostAsJsonAsync("/ViewAplicativos/ExcluirAplicativo", new { Nome = app, vempresa = empresa }));
        Assert.True(deleted.GetProperty("Success").GetBoolean(), deleted.ToString());
        Assert.Null(Scalar("Aplicativos.db", $"select modulo from aplicativos where modulo='{app}'"));
        string app2 = Name("app"), app3 = Name("app");
        foreach (var a in new[] { app2, app3 })
            Assert.True((await Json(await client.PostAsJsonAsync("/Aplicativos/fnovo", new { Nome = a, tipoApp = "Dashboard Web" }))).GetProperty("sucesso").GetBoolean());
        // A comma-separated Nome deletes both applications in one call.
        var both = await Json(await client.PostAsJsonAsync("/ViewAplicativos/ExcluirAplicativo", new { Nome = app2 + "," + app3, vempresa = empresa }));
        Assert.True(both.GetProperty("Success").GetBoolean(), both.ToString());
        Assert.Null(Scalar("Aplicativos.db", $"select modulo from aplicativos where modulo in ('{app2}','{app3}')"));
    }

    [Fact]
    public async Task Purchases_are_kept_per_company_and_project_and_sales_reach_their_fixed_server()
    {
        var client = LoggedIn(("login", "adm"), ("lempresa", Name("emp")), ("modulo", "compras"));
        // Without a session the purchases endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Browser().GetAsync("/DefaultWeb/Compras")).StatusCode);
        // The token from this endpoint goes in the X-CSRF-TOKEN header, which the POST below
        // needs.
        var token = await Json(await client.GetAsync("/DefaultWeb/Compras/token"));
        var post = new HttpRequestMessage(HttpMethod.Post, "/DefaultWeb/Compras") { Content = JsonContent.Create(new { titulo = "Cotação", itens = new[] { new { id = "1", produtoId = "P1", produto = "Café", quantidade = 2 } } }) };
        post.Headers.Add("X-CSRF-TOKEN", token.GetProperty("token").GetString());
        var doc = await Json(await client.SendAsync(post));
        string id = doc.GetProperty("id").GetString();
        // The id from the save answer must show up in the company's purchase list.
        Assert.Contains(id, await client.GetStringAsync("/DefaultWeb/Compras"));

        // App_Vendas opens a SQL Server whose address is fixed in the code.
        var sales = await factory.Browser().GetAsync("/App_Vendas");
        // No such server is reachable here, so the page answers 500 and names SqlException in the
        // body.
        Assert.Equal(HttpStatusCode.InternalServerError, sales.StatusCode);
        Assert.Contains("SqlException", await sales.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Schedules_registered_by_the_alerts_are_listed_and_go_when_removed()
    {
        string empresa = Name("emp");
        // The id carries the company and a report name. The listing reads the type from the id and
        // the project from the job's second argument.
        string id = $"ExecuteSendEmailDashboard_{empresa}_rel_0800";
        // Cron.Daily(8) registers the job to run daily at hour 8.
        Hangfire.RecurringJob.AddOrUpdate(id, () => EmailDashboardJobStandIn.Send(empresa, "proj", "a@b.c", "", "", "", "", ""), Hangfire.Cron.Daily(8));
        try
        {
            var listed = AdminScreen<AgendamentosController>(empresa).ListagemAgendamentos(empresa);
            var row = Assert.Single(listed.Rows.Cast<System.Data.DataRow>(), r => (string)r["Id"] == id);
            Assert.Equal("Email Dashboard", row["Tipo"]);
            Assert.Equal("proj", row["Projeto"]);
            var screen = AdminScreen<AgendamentosController>(empresa);
            Assert.Contains("<td>" + id + "</td>", await Render(screen, screen.Listar(empresa), "Listar"));
        }
        finally
        {
            // The job is removed even when an assertion fails, so it does not stay registered for
            // later tests.
            Hangfire.RecurringJob.RemoveIfExists(id);
        }
        // After removal the listing no longer has the id, so the rows come from the live
        // recurring-job registrations.
        Assert.DoesNotContain(AdminScreen<AgendamentosController>(empresa).ListagemAgendamentos(empresa).Rows.Cast<System.Data.DataRow>(), r => (string)r["Id"] == id);
    }

    [Fact]
    public async Task Admin_screens_need_a_session_and_show_the_statistics()
    {
        // Without a session the screen redirects to modulos_sair instead of rendering.
        var noSession = Assert.IsType<Microsoft.AspNetCore.Mvc.RedirectToActionResult>(Screen<AdminController>("").Admin(""));
        Assert.Equal("modulos_sair", noSession.ActionName);

        string empresa = Name("emp");
        Exec("Empresas.db", "insert into empresas (empresa, qtdusuarios) values (@e, '5')", ("@e", empresa));
        Exec("Aplicativos.db", "insert into aplicativos (empresa, modulo) values (@e, 'vendas')", ("@e", empresa));
        // One user against five licences: 5 − 1 gives "Restam 4 licenciamentos." below.
        Exec("User.db", "insert into usuarios (usuario, empresa, multi) values ('ana', @e, '')", ("@e", empresa));
        var admin = AdminScreen<AdminController>(empresa);
        Assert.Contains("<h1>Administração</h1>", await Render(admin, Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(admin.Admin(empresa)), "Admin"));
        admin.estat_projetos();
        // Only non-null is checked because other tests add companies to the same store.
        Assert.NotNull(admin.ViewData["lblQtdEmpresasText"]);
        Assert.Equal("1", admin.ViewData["lblQtdAplicativosText"]);
        Assert.Equal("Restam 4 licenciamentos.", admin.ViewData["limiteInnerText"]);

        var auditScreen = AdminScreen<AuditoriaAcessoController>("emp1");
        var audit = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(auditScreen.AuditoriaAcesso());
        // The context value put in ViewData must appear as the page's data-ctx attribute.
        Assert.Contains("data-ctx=\"" + audit.ViewData["AuditoriaCtx"] + "\"", await Render(auditScreen, audit, "AuditoriaAcesso"));
        string comLogo = Name("logo");
        Exec("User.db", "insert into usuarios (usuario, logo) values (@u, './js/ComponentesIA_Metadata.json')", ("@u", comLogo));
        var auditLogo = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<AuditoriaAcessoController>("emp1", "?login=" + comLogo).AuditoriaAcesso());
        Assert.Equal("~/js/ComponentesIA_Metadata.json", auditLogo.ViewData["imgUsuarioImageUrl"]);
        // A non-administrator session is redirected away from the audit screen.
        Assert.IsType<Microsoft.AspNetCore.Mvc.RedirectToActionResult>(Screen<AuditoriaAcessoController>("", ("login", "u1"), ("adm", "nao")).AuditoriaAcesso());
    }

    [Fact]
    public async Task Help_shows_the_knowledge_base_and_version_history_of_its_database()
    {
        var ajuda = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(AdminScreen<AjudaController>("emp1").Ajuda());
        Assert.NotNull(ajuda.ViewData["LabelmText"]);

        // Seeds one article whose last column is 1 and one whose last column is 0, plus one
        // version row, for the length of the using block.
        using (HelpDatabase("('1','Como criar um dashboard','Dashboards','Passo a passo','2026-01-02',1), ('2','Antigo','X','y','2020-01-01',0)",
            "('v1','Melhoria','Nova tela de ajuda','2026-02-03 10:00',1)"))
        {
            var kb = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(await AdminScreen<AjudaController>("emp1").BaseConhecimento());
            // Only the article whose last column is 1 comes back.
            var artigo = Assert.Single((List<BaseConhecimentoAjudaArtigo>)kb.Model);
            Assert.Equal("Como criar um dashboard", artigo.Titulo);

            var versions = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(await AdminScreen<AjudaController>("emp1").HistoricoVersoes());
            Assert.Equal("Nova tela de ajuda", Assert.Single((List<HistoricoVersaoAjudaItem>)versions.Model).Texto);
        }

        // Once the using block has ended the version history is empty and the screen carries its
        // unavailable message.
        var missing = Assert.IsType<Microsoft.AspNetCore.Mvc.ViewResult>(await AdminScreen<AjudaController>("emp1").HistoricoVersoes());
        Assert.Empty((List<HistoricoVersaoAjudaItem>)missing.Model);
        Assert.Equal("O Histórico de Versões ainda não está disponível.", missing.ViewData["HistoricoVersoesErro"]);
        // Without a session the knowledge base redirects.
        Assert.IsType<Microsoft.AspNetCore.Mvc.RedirectToActionResult>(await Screen<AjudaController>("").BaseConhecimento());
    }

    [Fact]
    public async Task Custom_components_are_saved_read_and_deleted_in_the_company_folder()
    {
        // These routes are used without a session, with empresa and modulo in the query choosing
        // the folder.
        var client = factory.Browser();
        var saved = await client.PostAsync("/custom/custom_t1.html?empresa=emp1&modulo=m1", new StringContent("<b>oi</b>"));
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal("<b>oi</b>", await client.GetStringAsync("/custom/custom_t1.html?empresa=emp1&modulo=m1"));
        Assert.Contains("custom_t1.html", await client.GetStringAsync("/custom?empresa=emp1&modulo=m1"));
        // ".." as the company is refused with 400, so the folder cannot climb out of the company
        // tree.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/custom/custom_t1.html?empresa=..&modulo=m1")).StatusCode);
        Assert.True((await client.DeleteAsync("/custom/custom_t1.html?empresa=emp1&modulo=m1")).IsSuccessStatusCode);
        // After the delete the same component answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/custom/custom_t1.html?empresa=emp1&modulo=m1")).StatusCode);
    }

    [Fact]
    public async Task Admin_actions_create_an_environment_and_disconnect_a_session()
    {
        var client = Admin();
        string empresa = Name("emp");
        // Form-encoded fields: a new company, its administrator login and a segment.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["empresa"] = empresa, ["usuarioAdmin"] = "chefe" + empresa, ["segmentoEmpresa"] = "varejo" });
        var created = await Json(await client.PostAsync("/Admin/CriarAmbienteRapido", form));
        Assert.True(created.GetProperty("sucesso").GetBoolean(), created.ToString());
        Assert.Equal("sim", Scalar("User.db", $"select adm from usuarios where usuario='chefe{empresa}'"));
        string pass = (string)Scalar("User.db", $"select pass from usuarios where usuario='chefe{empresa}'");
        // The returned senha is stored encrypted, and decifrar turns it back into the same value.
        Assert.NotEqual(created.GetProperty("senha").GetString(), pass);
        Assert.Equal(created.GetProperty("senha").GetString(), new BaseController().decifrar(pass));
        // A second environment for the same company is refused because its folder already exists.
        var again = await Json(await client.PostAsync("/Admin/CriarAmbienteRapido", new FormUrlEncodedContent(new Dictionary<string, string> { ["empresa"] = empresa, ["usuarioAdmin"] = "x" })));
        Assert.Equal("Atenção, pasta da Empresa já existe!", again.GetProperty("mensagem").GetString());

        // Disconnecting a login that has no session still reports success.
        var off = await Json(await client.PostAsJsonAsync("/Admin/Desconectar", new { Nome = "nobody" }));
        Assert.True(off.GetProperty("sucesso").GetBoolean());
    }

    [Fact]
    public async Task Deleting_an_application_backs_up_and_removes_the_folder_of_its_own_company()
    {
        string atual = Name("emp"), outra = Name("emp"), app = Name("app");
        foreach (var e in new[] { atual, outra })
        {
            Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, e, "intranet", app));
            File.WriteAllText(Path.Combine(AppFactory.WorkDir, e, "intranet", app, "dashboard1.xml"), e);
        }
        // The part after "|||" names the company whose folder is deleted, here outra rather than
        // the session company atual.
        var deleted = await Json(await Admin(atual).PostAsJsonAsync("/Admin/ExcluirAplicativo", new { Nome = app + "|||" + outra }));
        Assert.True(deleted.GetProperty("sucesso").GetBoolean(), deleted.ToString());
        Assert.False(Directory.Exists(Path.Combine(AppFactory.WorkDir, outra, "intranet", app)));
        // The session company's copy of the same application stays.
        Assert.True(File.Exists(Path.Combine(AppFactory.WorkDir, atual, "intranet", app, "dashboard1.xml")));
        // The removed folder is first copied under BackupGeral/outra/app, and the backup holds the
        // file's text "outra".
        string backup = Assert.Single(Directory.GetFiles(Path.Combine(AppFactory.WorkDir, "BackupGeral", outra, app), "dashboard1.xml", SearchOption.AllDirectories));
        Assert.Equal(outra, File.ReadAllText(backup));
    }

    [Fact]
    public async Task Log_screen_shows_the_install_log()
    {
        Directory.CreateDirectory(Path.Combine(AppFactory.WorkDir, "log"));
        File.WriteAllText(Path.Combine(AppFactory.WorkDir, "log", "log_install.log"), "passo 1 ok");
        // arq names a file in the log folder under the work directory, and its text appears in the
        // page.
        var html = await factory.Browser().GetStringAsync("/Mostrarlog?arq=log_install.log");
        Assert.Contains("passo 1 ok", html);
    }
}

/// <summary>Stands for the e-mailed dashboard job: its first two arguments are company and project.</summary>
public static class EmailDashboardJobStandIn
{
    /// <summary>
    /// The body is empty, so if the job ever fires nothing is sent; only the arguments recorded
    /// with the schedule matter to the listing.
    /// </summary>
    public static void Send(string empresa, string projeto, string email, string a, string b, string c, string d, string e) { }
}
