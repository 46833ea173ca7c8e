/*
 * Tests login, logout, password recovery and change, the passage between modules, and the Hangfire
 * jobs started at login, all against one started program. Some tests go over HTTP through
 * factory.Browser(). Others build the program's controllers directly and call their actions, then
 * read the outcome from ContextManager and BaseController.UsersLogged. Each test inserts its own
 * randomly named user into User.db so lockout counts and sessions do not carry over between tests.
 * Config.db settings added by a test are deleted again in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Jobs;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// Log in, log out, password and session. No licence file is made, so HTTP logins stop at the
/// licence check; the steps behind it are run on the program's own controllers, as the started
/// program builds them.
/// </summary>
[Collection("app")]
public class AccountTests
{
    /// <summary>
    /// Shared fixture of the "app" xUnit collection, so every test in the collection works on the
    /// same running program and its databases.
    /// </summary>
    private readonly AppFactory factory;

    /// <summary>
    /// xUnit hands in the collection's AppFactory. Tests that never send a request still rely on
    /// the program having been started here.
    /// </summary>
    public AccountTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser(); // starts the program (schema made in ../BIWebIAdb)
    }

    /// <summary>A user of the shipped User.db schema, password kept enciphered as the code keeps it.</summary>
    private static string User(string email = "")
    {
        // Eight hex digits of a fresh Guid behind a "u", for example "u3f9a0c12", give each test a
        // login no other test uses.
        string login = "u" + Guid.NewGuid().ToString("N")[..8];
        // The password is stored through Cifra with an empty second argument, which decifrar later
        // reads back as plain text. An empty email makes recovery answer that no e-mail is
        // registered.
        Exec("User.db", "insert into usuarios (usuario, empresa, adm, pass, email, multi, mudanca, dashweb) values (@u, 'emp1', 'nao', @p, @e, '', '', '')",
            ("@u", login), ("@p", new BaseController().Cifra("Senha@123", "")), ("@e", email));
        return login;
    }

    /// <summary>A controller of the started program on a request of its own, as MVC would make it.</summary>
    private T Controller<T>(string method = "POST", string query = "") where T : Controller =>
        TestSupport.Controller<T>(factory, method, query);

    /// <summary>
    /// valida takes its input from the ViewBag fields, not from parameters, so they are set before
    /// the call. A refused login returns null, and the message is left in ViewBag.lmsgboxText.
    /// </summary>
    private static IActionResult Valida(AccountController c, string login, string senha)
    {
        c.ViewBag.txtloginText = login;
        c.ViewBag.txtsenhaText = senha;
        return c.valida();
    }

    /// <summary>
    /// Both routes must serve the same login form, and both show the licence prompt because no
    /// licence file exists.
    /// </summary>
    [Fact]
    public async Task Login_screen_renders_on_both_paths()
    {
        var client = factory.Browser();
        foreach (var path in new[] { "/Login", "/Account/Login" })
        {
            var html = await client.GetStringAsync(path);
            Assert.Contains("name=\"txtlogin\"", html);
            Assert.Contains("Licencie o sistema!", html);
        }
    }

    /// <summary>
    /// Over HTTP the post stops at the licence check: the page offers licensing and the user never
    /// enters UsersLogged.
    /// </summary>
    [Fact]
    public async Task Login_post_without_licence_makes_no_session()
    {
        string login = User();
        var response = await factory.Browser().PostAsync("/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["txtlogin"] = login, ["txtsenha"] = "Senha@123", ["aspxButton1"] = "Acessar"
        }));
        string html = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Licenciar", html);
        Assert.DoesNotContain(BaseController.UsersLogged, u => u.name == login);
    }

    /// <summary>
    /// Calling valida directly skips the licence check. A good login redirects to the Mmodulos
    /// controller, stores login and company in the context, and adds the user to UsersLogged.
    /// </summary>
    [Fact]
    public void User_of_the_schema_logs_in_behind_the_licence_check()
    {
        string login = User();
        var c = Controller<AccountController>();
        var next = Assert.IsType<RedirectToActionResult>(Valida(c, login, "Senha@123"));
        Assert.Equal("Mmodulos", next.ControllerName);
        Assert.Equal(login, ContextManager.GetValue("login"));
        Assert.Equal("emp1", ContextManager.GetValue("lempresa"));
        Assert.Contains(BaseController.UsersLogged, u => u.name == login);

        // A module address set in the settings (urlmodulos) is where the login goes.
        Exec("Config.db", "insert or replace into config (key, value) values ('urlmodulos', 'https://portal.example/inicio')");
        // With urlmodulos set, the result is a plain RedirectResult to that address. The finally
        // block removes the setting so later tests get the default redirect again.
        try { Assert.Equal("https://portal.example/inicio", Assert.IsType<RedirectResult>(Valida(Controller<AccountController>(), User(), "Senha@123")).Url); }
        finally { Exec("Config.db", "delete from config where key = 'urlmodulos'"); }
    }

    /// <summary>
    /// The same controller is used for every try, so the failures count against one login.
    /// </summary>
    [Fact]
    public void Wrong_password_is_refused_and_the_third_blocks_the_day()
    {
        string login = User();
        var c = Controller<AccountController>();
        // Each of three wrong passwords is refused with the same generic message.
        for (int i = 0; i < 3; i++)
        {
            Assert.Null(Valida(c, login, "errada"));
            Assert.Equal("Usuário ou senha incorretos!", (string)c.ViewBag.lmsgboxText);
        }
        // After the third failure even the right password is refused, and no login reaches the
        // context.
        Assert.Null(Valida(c, login, "Senha@123"));
        Assert.StartsWith("Acesso bloqueado", (string)c.ViewBag.lmsgboxText);
        Assert.Null(ContextManager.GetValue("login"));
    }

    /// <summary>
    /// With app=true in the query, valida answers with JSON content where valid is the string
    /// "false". The ViewBag message is still set.
    /// </summary>
    [Fact]
    public void Empty_password_is_refused_and_app_login_answers_json()
    {
        var c = Controller<AccountController>("GET", "?app=true");
        var json = Assert.IsType<ContentResult>(Valida(c, User(), ""));
        Assert.Contains("\"valid\":\"false\"", json.Content);
        Assert.Equal("Digite o Usuário e a Senha!", (string)c.ViewBag.lmsgboxText);
    }

    /// <summary>
    /// addjob and addjobBackup register recurring jobs with the ids valida_contrato and
    /// BackupGeral. Their stored types must be the job classes themselves.
    /// </summary>
    [Fact]
    public void Login_jobs_are_registered_against_the_real_classes()
    {
        var c = Controller<AccountController>();
        c.addjob("cliente", "segredo");
        c.addjobBackup("cliente", "segredo");
        // Reads the recurring jobs straight from Hangfire's current storage.
        using var connection = JobStorage.Current.GetConnection();
        var jobs = connection.GetRecurringJobs();
        Assert.Equal(typeof(valida_contrato), jobs.Single(j => j.Id == "valida_contrato").Job.Type);
        Assert.Equal(typeof(BackupGeral), jobs.Single(j => j.Id == "BackupGeral").Job.Type);
        Assert.True(c.DoesRecurringJobExist("BackupGeral"));
    }

    [Fact]
    public void Remembered_password_cookie_is_http_only()
    {
        // The pairs are session values given to the controller, including a remembered user and
        // password.
        var c = TestSupport.Controller<ViewAplicativosController>(factory, "GET", "", ("login", "adm"), ("adm", "sim"), ("lempresa", "emp1"),
            ("criadoem", DateTime.Now.ToString("o")), ("CookieRememberUserId", "adm"), ("CookieRememberPassword", "Senha@123"));
        c.ViewAplicativos("");
        // Exactly one Set-Cookie header starts with "senha=", and it must carry the httponly flag.
        Assert.Contains("httponly", c.Response.Headers.SetCookie.Single(h => h!.StartsWith("senha=")));
    }

    [Fact]
    public async Task Modulos_passagem_passes_to_the_next_screen()
    {
        // With cr=gerartoken the answer holds "token=" followed by the token.
        string resposta = await factory.Browser().GetStringAsync("/modulos_passagem?cr=gerartoken&login=ana&lempresa=emp1");
        // Adding 6 skips the six characters of "token=" itself.
        string token = resposta.Substring(resposta.IndexOf("token=") + 6);

        // A new controller reading that token redirects to defaultweb and restores the login and
        // company the token was made for.
        var c = Controller<AccountController>("GET", "?token=" + token);
        var next = Assert.IsType<RedirectToActionResult>(c.modulos_passagem());
        Assert.Equal("defaultweb", next.ControllerName);
        Assert.Equal("ana", ContextManager.GetValue("login"));
        Assert.Equal("emp1", ContextManager.GetValue("lempresa"));

        // A numbered key is kept in the tv folder and read back by its number alone.
        resposta = await factory.Browser().GetStringAsync("/modulos_passagem?cr=gerarchave&login=bia&lempresa=emp1");
        // "chave=" is also six characters long, so the same offset picks out the key.
        c = Controller<AccountController>("GET", "?chave=" + resposta.Substring(resposta.IndexOf("chave=") + 6));
        Assert.IsType<RedirectToActionResult>(c.modulos_passagem());
        Assert.Equal("bia", ContextManager.GetValue("login"));

        // A dashboard's TV link is kept under a number drawn at random, not the next free one, and read back by it.
        var tv = TestSupport.Controller<ConfiguracoesDashboardWebController>(factory, "POST", "", ("login", "caio"), ("lempresa", "emp1"), ("modulo", "vendas"));
        // The JSON value's message is a link, and the part after '?' is the number under which the
        // TV link is kept.
        string numero = System.Text.Json.JsonSerializer.SerializeToElement(((JsonResult)tv.btnTV_Click()).Value).GetProperty("message").GetString()!.Split('?')[1];
        // Passing numero as the message shows the drawn number if the check fails.
        Assert.True(long.Parse(numero) > 200, numero);
        // The query is the bare number, with no name, and it still restores the dashboard's login.
        Controller<AccountController>("GET", "?" + numero).modulos_passagem();
        Assert.Equal("caio", ContextManager.GetValue("login"));

        // A module address set in the settings (urlmodulos) is where the passage goes.
        Exec("Config.db", "insert or replace into config (key, value) values ('urlmodulos', 'https://portal.example/inicio')");
        // Over HTTP the passage is read from the response's Location header, which must equal the
        // configured address.
        try { Assert.Equal("https://portal.example/inicio", (await factory.Browser().GetAsync("/modulos_passagem?login=ana&lempresa=emp1")).Headers.Location!.ToString()); }
        finally { Exec("Config.db", "delete from config where key = 'urlmodulos'"); }

        // The debug page lists the passage's values and ends there.
        Assert.EndsWith("<br>zoom= 9", await factory.Browser().GetStringAsync("/modulos_passagem?debug=sim&login=ana&lempresa=emp1&zoom=9"));
    }

    [Fact]
    public async Task Recovery_without_mail_language_versions_and_token()
    {
        var client = factory.Browser();
        var c = Controller<AccountController>();
        // The user has no e-mail, so recovery redirects and leaves the reason in TempData.
        Assert.IsType<RedirectToActionResult>(c.RecoverPassword(User(), ""));
        Assert.Equal("Nao existe e-mail cadastrado!", c.TempData["msgRetorno"]);

        // selidioma maps the language name English to the code "en".
        Assert.Equal("en", await client.GetStringAsync("/Account/selidioma?loa=English"));
        // An installation that already has companies is not offered the new-version setup.
        Exec("Empresas.db", "insert or ignore into empresas (empresa) values ('emp1')");
        // With at least one company present, novaversao answers response false.
        Assert.Contains("\"response\":false", await (await client.PostAsync("/Account/novaversao", null)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/Account/novaversaoap", null)).StatusCode);
        // GenerateToken returns 6 to 16 letters or digits.
        Assert.Matches("^[A-Za-z0-9]{6,16}$", await client.GetStringAsync("/Account/GenerateToken"));
    }

    [Fact]
    public async Task Recovered_password_mail_links_to_the_change_password_screen()
    {
        // A local mail server of the test's own stands where config.ini's eservidor/eporta point.
        using var smtp = new LocalSmtp();
        // A bare BaseController is enough for Cifra, cwrite and decifrar, which need no request.
        var bc = new BaseController();
        // Login, password and server are stored ciphered, as the mail code reads them. Port,
        // subject and ssl are stored in plain text. All are written into the work folder's
        // config.ini.
        foreach (var (key, value) in new[] { ("elogin", bc.Cifra("bi@local.test", "")), ("esenha", bc.Cifra("x", "")), ("eservidor", bc.Cifra("127.0.0.1", "")),
                     ("eporta", smtp.Port.ToString()), ("eassunto", "Troca de senha"), ("ssl", "false") })
            bc.cwrite(AppFactory.WorkDir + "/config.ini", key, value);
        // This user has an e-mail address, so the recovery mail has a recipient.
        string login = User("ana@local.test");

        var client = factory.Browser();
        var recover = await client.PostAsync("/RecoverPassword", new FormUrlEncodedContent(new Dictionary<string, string> { ["txtlogin"] = login }));
        Assert.Equal(HttpStatusCode.Redirect, recover.StatusCode);
        // Polls up to 300 times at 100 ms, about 30 seconds, so the mail may arrive after the
        // redirect has been answered.
        for (int i = 0; i < 300 && smtp.Mails.Count == 0; i++) await Task.Delay(100);
        string texto = smtp.Mails[0].Data;
        Assert.Contains("To: ana@local.test", texto);
        // Takes the base64 body between the "base64" header and the next MIME boundary ("--"),
        // then decodes it as UTF-8 HTML.
        string html = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
            System.Text.RegularExpressions.Regex.Match(texto, @"base64\s+([A-Za-z0-9+/=\s]+?)\s+--").Groups[1].Value));
        // The link runs up to the first '>' or space after the Modulos_senha query.
        string link = System.Text.RegularExpressions.Regex.Match(html, @"/Modulos_senha\?[^> ]+").Value;
        // The query part deciphers to the login, so the link names the user whose password is to
        // change.
        Assert.Equal(login, bc.decifrar(link.Split('?')[1]));
        Assert.Contains("id=\"senha\"", await client.GetStringAsync(link));
    }

    [Fact]
    public async Task Change_password_screen_saves_a_strong_password()
    {
        string login = User();
        var client = factory.Browser();
        // The screen is fetched without any session.
        string html = await client.GetStringAsync("/Modulos_senha?login=" + login);
        Assert.Contains("id=\"senha\"", html);
        // Without a session the name in the query is not taken: the password stays.
        string ctx = System.Text.RegularExpressions.Regex.Match(html, @"salvarsenha\?ctx=(\w+)").Groups[1].Value;
        // Posted without a logged-in session, the save ignores the login from the query.
        await client.PostAsJsonAsync("/Modulos_senha/salvarsenha?ctx=" + ctx, new Isenha { senha = "Outra@2345", itermoVisible = "none" });

        var s = Controller<Modulos_senhaController>();
        // decifrar with false, false and "" returns the plain password, which is still the
        // original.
        Assert.Equal("Senha@123", s.decifrar(s.readu("pass", login), false, false, ""));
        // Once the login is in the context, salvarsenha works on this user.
        ContextManager.SetValue("login", login);
        // "abc" is refused, and the message names the eight-character minimum.
        var fraca = (JsonResult)s.salvarsenha(new Isenha { senha = "abc", itermoVisible = "none" });
        Assert.Contains("8 caracteres", fraca.Value!.ToString());
        // When the terms box is shown (itermoVisible "block") and cbaceito is empty, the save is
        // refused for missing acceptance.
        var termo = (JsonResult)s.salvarsenha(new Isenha { senha = "Nova@2345", itermoVisible = "block", cbaceito = "" });
        Assert.Contains("Sem o Aceite", termo.Value!.ToString());
        // The strong password is saved. It deciphers to the new value and is never stored as plain
        // text.
        var ok = (JsonResult)s.salvarsenha(new Isenha { senha = "Nova@2345", itermoVisible = "none" });
        Assert.Contains("success = True", ok.Value!.ToString());
        Assert.Equal("Nova@2345", s.decifrar(s.readu("pass", login), false, false, ""));
        Assert.NotEqual("Nova@2345", s.readu("pass", login));
        // sair leads back to the Mmodulos controller.
        Assert.Equal("Mmodulos", ((RedirectToActionResult)s.sair()).ControllerName);
    }

    [Fact]
    public async Task Heartbeat_pending_exit_and_log_out()
    {
        string login = User();
        // The session is bound to the browser that made it: the client carries its cookie.
        var client = factory.CreateClient(new() { AllowAutoRedirect = false, HandleCookies = false });
        // Logs in through the controller, puts the name=value part of its Set-Cookie on the
        // client, and returns the new context id.
        string Entrar()
        {
            var c = Controller<AccountController>();
            Valida(c, login, "Senha@123");
            client.DefaultRequestHeaders.Remove("Cookie");
            client.DefaultRequestHeaders.Add("Cookie", c.Response.Headers.SetCookie.ToString().Split(';')[0]);
            return ContextManager.GetCurrentCtx()!;
        }
        // The context id is sent both in the query and in the form.
        async Task<HttpResponseMessage> Post(string action, string ctx) =>
            await client.PostAsync("/modulos_sair/" + action + "?ctx=" + ctx, new FormUrlEncodedContent(new Dictionary<string, string> { ["ctx"] = ctx }));

        string ctx = Entrar();
        Assert.Equal(HttpStatusCode.OK, (await Post("Heartbeat", ctx)).StatusCode);
        Assert.True(HeartbeatUsuarios.Expirado(login, -1)); // a beat is on record
        Assert.Equal(HttpStatusCode.OK, (await Post("SolicitarDerrubadaPendente", ctx)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("CancelarDerrubadaPendente", ctx)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("modulos_derruba", ctx)).StatusCode);
        // After modulos_derruba no beat is on record and the user has left UsersLogged.
        Assert.False(HeartbeatUsuarios.Expirado(login, -1));
        Assert.DoesNotContain(BaseController.UsersLogged, u => u.name == login);

        // Logging in again and then calling modulos_sair redirects to a Login address and removes
        // the user.
        var sair = await client.GetAsync("/modulos_sair/modulos_sair?ctx=" + Entrar());
        Assert.Equal(HttpStatusCode.Redirect, sair.StatusCode);
        Assert.Contains("Login", sair.Headers.Location!.ToString());
        Assert.DoesNotContain(BaseController.UsersLogged, u => u.name == login);
    }

    [Fact]
    public void Hangfire_runs_the_backup_and_the_refused_contract_check_fails()
    {
        var c = Controller<AccountController>();
        c.addjob("cliente", "segredo");
        c.addjobBackup("cliente", "segredo");
        string backup = Path.Combine(AppFactory.WorkDir, "BackupGeral");
        // Removing the backup folder first ensures that any User.db found later was copied by this
        // run.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        // TriggerJob returns the job id, which is used to read that run's state history.
        string contrato = RecurringJob.TriggerJob("valida_contrato");
        RecurringJob.TriggerJob("BackupGeral");

        var monitor = JobStorage.Current.GetMonitoringApi();
        var limite = DateTime.Now.AddSeconds(60);
        bool Copiado() => Directory.Exists(backup) && Directory.GetFiles(backup, "User.db", SearchOption.AllDirectories).Length > 0;
        bool Falhou() => monitor.JobDetails(contrato).History.Any(h => h.StateName == "Failed");
        while ((!Copiado() || !Falhou()) && DateTime.Now < limite) Thread.Sleep(200);
        Assert.True(Copiado());
        Assert.True(Falhou());
        // After the refused contract check, status_con in config.ini reads as empty.
        Assert.Equal("", c.cread(AppFactory.WorkDir + "/config.ini", "status_con", ""));
    }
}
