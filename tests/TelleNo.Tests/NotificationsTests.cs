using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// Notifications: goals on a dashboard value, e-mailed dashboards, the agents'
/// aggregated queries and their Hangfire jobs, through the started program. WhatsApp (Z-API) and
/// SMTP take their addresses from the company's record and Config.db, so they point at small
/// local servers of the test's own.
/// </summary>
[Collection("app")]
public class NotificationsTests
{
    private readonly AppFactory factory;

    public NotificationsTests(AppFactory factory)
    {
        this.factory = factory;
        factory.Browser();
    }

    /// <summary>Z-API on 127.0.0.1: keeps each request and answers ok.</summary>
    private static LocalApi ZApi() => LocalApi.Start(_ => ("application/json", "{\"zaapId\":\"1\"}"));

    /// <summary>The messages of the texts sent through the Z-API server.</summary>
    private static List<string> Texts(LocalApi api)
    {
        lock (api.Requests) return api.Requests.Where(r => r.Path.EndsWith("/send-text"))
            .Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("message").GetString()!).ToList();
    }

    /// <summary>Config.db settings of the e-mail screen, pointing at the local SMTP server.</summary>
    private static void SmtpSettings(LocalSmtp smtp)
    {
        var b = new BaseController();
        foreach (var (key, value) in new[] { ("elogin", "bi@local.test"), ("esenha", b.clsCrypto("segredo", true)), ("eservidor", b.clsCrypto("127.0.0.1", true)), ("eporta", smtp.Port.ToString()), ("ssl", "false") })
            Exec("Config.db", "INSERT OR REPLACE INTO config(key, value) VALUES(@k, @v)", ("@k", key), ("@v", value));
    }

    /// <summary>A company whose WhatsApp goes through Z-API at the fake server, with user "ana".</summary>
    private static string Company(LocalApi api)
    {
        string empresa = Name("nt");
        Exec("Empresas.db", "INSERT INTO empresas(empresa, tipoIntegracaoWhatsApp, zapiUrl, zapiInstanceId, zapiInstanceToken, zapiClientToken) VALUES(@e,'ZAPI',@u,'INST','TOK','CLI')",
            ("@e", empresa), ("@u", api.Root));
        Exec("User.db", "INSERT INTO usuarios(usuario, empresa, whatsapp, email) VALUES('ana',@e,'(11) 98765-4321','ana@local.test')", ("@e", empresa));
        return empresa;
    }

    /// <summary>A sales database: rows of (vendedor, valor, meta, data).</summary>
    private static string Sales(params (string Vendedor, double Valor, double Meta, string Data)[] rows)
    {
        string file = Path.Combine(AppFactory.DataDir, Name("vendas") + ".db");
        Exec(file, "CREATE TABLE vendas(vendedor TEXT, valor REAL, meta REAL, data TEXT)");
        foreach (var r in rows)
            Exec(file, "INSERT INTO vendas VALUES(@v,@x,@m,@d)", ("@v", r.Vendedor), ("@x", r.Valor), ("@m", r.Meta), ("@d", r.Data));
        return file;
    }

    /// <summary>A dashboard "d1" of module "vendas" with one card summing valor of the sales database.</summary>
    private static void CardDashboard(string empresa, string salesDb)
    {
        string dir = Path.Combine(AppFactory.WorkDir, empresa, "intranet", "vendas", "DashboardWeb");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "d1.xml"), $@"<Dashboard><Title Text=""Vendas"" /><DataSources>
<SqlDataSource Name=""Vendas"" ComponentName=""ds1""><Connection Name=""vendas_local"" ConnectionString=""XpoProvider=SQLite;Data Source={salesDb}"" />
<Query Type=""CustomSqlQuery"" Name=""Query""><Sql>select * from vendas</Sql></Query></SqlDataSource></DataSources>
<Items><Card ComponentName=""cardDashboardItem1"" Name=""Total"" DataSource=""ds1"" DataMember=""Query""><DataItems>
<Measure DataMember=""valor"" Name=""Valor"" UniqueName=""DataItem0"" SummaryType=""Sum"" /></DataItems></Card></Items></Dashboard>");
    }

    /// <summary>An alert row as the goal screen saves it; returns its id.</summary>
    private static long Alert(string empresa, string componente, string campo1, string operador, string campo2, string manual, string mensagem, string opcoes, string dias, string dadosAgente = "", string emails = "")
    {
        new BaseController().GarantirColunaPerfisAlertas();
        return (long)Scalar("Alertas.db", @"INSERT INTO Alertas(Empresa, Projeto, Dashboard, ComponenteId, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual, Ativo,
            NotificacaoWhatsApp, NotificacaoMensagem, UsuariosPara, DiasSemana, Emails, Opcoes, CampoWhats, Login, StartedAt)
            VALUES(@e,'vendas','d1',@c,@c1,@op,@c2,@m,'true','',@msg,'ana,Ana',@dias,@emails,@opc,@dados,'ana','') ; SELECT last_insert_rowid();",
            ("@e", empresa), ("@c", componente), ("@c1", campo1), ("@op", operador), ("@c2", campo2), ("@m", manual), ("@msg", mensagem),
            ("@dias", dias), ("@emails", emails), ("@opc", opcoes), ("@dados", dadosAgente))!;
    }

    private static string Today => ((int)DateTime.Now.DayOfWeek).ToString();

    /// <summary>A browser logged in with the given session values (as the login makes them).</summary>
    private HttpClient LoggedIn(params (string key, string value)[] values) => Session(factory, values);

    private static async Task<string> TestAlert(HttpClient client, long id, string componente) =>
        JsonSerializer.Deserialize<string>(await (await client.PostAsJsonAsync("/DefaultWeb/TestarAgente",
            new { Id = id, Projeto = "vendas", Dashboard = "d1", ComponenteId = componente })).Content.ReadAsStringAsync())!;

    // The goal on a card's value, reached and not reached, by WhatsApp and e-mail.
    [Fact]
    public async Task A_goal_on_a_card_value_is_checked_and_notified_by_WhatsApp_and_email()
    {
        using var api = ZApi();
        using var smtp = new LocalSmtp();
        SmtpSettings(smtp);
        string empresa = Company(api);
        CardDashboard(empresa, Sales(("rui", 100, 0, "2026-01-05"), ("eva", 50, 0, "2026-01-06")));
        var client = LoggedIn(("login", "ana"), ("lempresa", empresa));

        long reached = Alert(empresa, "cardDashboardItem1", "Valor", ">", "", "120", "Meta batida: #Valor#", "whatsemail", Today);
        Assert.Equal("1 notificação(ões) disparada(s).", await TestAlert(client, reached, "cardDashboardItem1"));
        Assert.Equal(new[] { "Meta batida: 150" }, Texts(api));
        var mail = Assert.Single(smtp.Mails);
        Assert.Equal(new[] { "ana@local.test" }, mail.To);
        Assert.Contains("Subject: Meta batida: 150", mail.Data);
        Assert.Matches("name=\"?d1_\\d{14}\\.pdf", mail.Data);

        long missed = Alert(empresa, "cardDashboardItem1", "Valor", ">", "", "500", "Meta batida: #Valor#", "whats", Today);
        Assert.Equal("Condição não atendida — nenhuma notificação enviada.", await TestAlert(client, missed, "cardDashboardItem1"));
        Assert.Single(Texts(api));
    }

    // With two recipients, each mail carries only the export made for its recipient.
    [Fact]
    public async Task Each_recipient_of_a_goal_gets_only_their_own_export()
    {
        using var api = ZApi();
        using var smtp = new LocalSmtp();
        SmtpSettings(smtp);
        string empresa = Company(api);
        Exec("User.db", "INSERT INTO usuarios(usuario, empresa, whatsapp, email) VALUES('rui',@e,'(11) 91234-5678','rui@local.test')", ("@e", empresa));
        CardDashboard(empresa, Sales(("rui", 100, 0, "2026-01-05")));
        long id = Alert(empresa, "cardDashboardItem1", "Valor", ">", "", "50", "Meta batida: #Valor#", "whatsemail", Today);
        Exec("Alertas.db", "UPDATE Alertas SET UsuariosPara='ana,Ana++rui,Rui' WHERE id=@id", ("@id", id));

        await TestAlert(LoggedIn(("login", "ana"), ("lempresa", empresa)), id, "cardDashboardItem1");
        Assert.Equal(2, smtp.Mails.Count);
        Assert.All(smtp.Mails, m => Assert.Single(System.Text.RegularExpressions.Regex.Matches(m.Data, "Content-Disposition: attachment")));
    }

    // A scheduled dashboard, run by Hangfire as its schedule registers it, is exported and e-mailed to its recipients.
    [Fact]
    public async Task The_scheduled_dashboard_is_exported_and_emailed_to_its_recipients()
    {
        using var smtp = new LocalSmtp();
        SmtpSettings(smtp);
        using var api = ZApi();
        string empresa = Company(api);
        CardDashboard(empresa, Sales(("rui", 10, 0, "2026-01-05")));

        string jobId = "ExecuteSendEmailDashboard_vendas_Diario_08:00_" + empresa;
        var job = new BIWebIA.EmailDashboardJob();
        RecurringJob.AddOrUpdate(jobId, () => job.ExecuteSendEmailDashboard(empresa, "vendas", "", "08:00", "Diário", "Vendas do dia", "Segue o painel.",
            "ana,ana@local.test++rui,rui@local.test", "d1", "", "", ""), Cron.Daily(8, 0), new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
        RecurringJob.TriggerJob(jobId);
        for (int i = 0; i < 120 && smtp.Mails.Count == 0; i++) await Task.Delay(500);
        RecurringJob.RemoveIfExists(jobId);

        var mail = Assert.Single(smtp.Mails);
        Assert.Equal(new[] { "ana@local.test", "rui@local.test" }, mail.To);
        Assert.Contains("Subject: Vendas do dia", mail.Data);
        Assert.Matches("name=\"?d1_\\d{14}\\.pdf", mail.Data);
    }

    /// <summary>An agent (AGENTE_QUERY alert) on a SQLite connection of the shipped Conexoes.db schema.</summary>
    private static long Agent(string empresa, string salesDb, object calculo, string operador = ">=", string campo2 = "MetaCalculada", string manual = "", string mensagem = "#Grupo#: #ValorCalculado# de #MetaCalculada# (#PercentualMeta#%)", string coluna = "ValorCalculado")
    {
        string conexao = Name("c");
        Exec("Conexoes.db", "INSERT INTO conexoes(nome, empresa, tipo, cstring) VALUES(@n,@e,'sqlite',@cs)", ("@n", conexao), ("@e", empresa), ("@cs", "Data Source=" + salesDb));
        string dados = JsonSerializer.Serialize(new { nome = "Metas", conexao, query = "select * from vendas", tipoComparacao = campo2 == "" ? "valor" : "campo", calculo });
        return Alert(empresa, "AGENTE_QUERY", coluna, operador, campo2, manual, mensagem, "retorno", Today, dados);
    }

    // The agent's aggregated query compares each group with its goal and consolidates the messages.
    [Fact]
    public void The_agent_aggregates_by_group_compares_with_the_goal_and_consolidates_the_messages()
    {
        using var api = ZApi();
        string empresa = Company(api);
        string db = Sales(("rui", 70, 100, "2026-01-05"), ("rui", 40, 100, "2026-01-06"), ("eva", 30, 80, "2026-01-05"), ("ivo", 90, 90, "2026-01-07"));
        long id = Agent(empresa, db, new { tipo = "ConsultaAgregada", mapeamento = new { Principal = "valor", Comparacao = "meta", Grupo = "vendedor" }, operacaoPrincipal = "sum", operacaoComparacao = "max", ordem = "desc" });

        var result = Assert.Single(new NotificacoesMetasDashboardJob().ExecutarAgenteQueryAgora("", empresa, "vendas", "ana", id, "retorno"));
        Assert.Equal("retorno", result.MetaOpcoes);
        Assert.Equal("rui: 110 de 100 (110,00%)\n\nivo: 90 de 90 (100,00%)", result.Mensagem.Replace("\r", ""));
        Assert.Empty(api.Requests);
    }

    // The goal screen registers the Hangfire job, and Hangfire's run sends the notification.
    [Fact]
    public async Task The_goal_screen_registers_the_Hangfire_job_and_its_run_notifies()
    {
        using var api = ZApi();
        string empresa = Company(api);
        CardDashboard(empresa, Sales(("rui", 300, 0, "2026-01-05")));
        var client = LoggedIn(("login", "ana"), ("lempresa", empresa));

        var saved = await client.PostAsJsonAsync("/DefaultWeb/SalvarConfiguracaoMetaNotificacao", new
        {
            projeto = "vendas", dashboard = "d1", componenteId = "cardDashboardItem1", valorCampo1 = "Valor", valorCampoOperador = ">=",
            valorCampo2 = "", valorCampo2Manual = "200", metaNotificacaoWhatsApp = "", metaNotificacaoMensagem = "Vendas em #Valor#",
            metaIntervaloVerificacaoHoras = "", metaIntervaloVerificacaoMinutos = "30", metaIntervaloVerificacaoFixo = "", metaemails = "",
            campowhats = "", metaopcoes = "whats", usuariosPara = "ana,Ana", perfisPara = "", diasSemana = new[] { Today }, path = "", editIndex = 0
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        long id = (long)Scalar("Alertas.db", "SELECT max(id) FROM Alertas WHERE Empresa=@e", ("@e", empresa))!;
        string jobId = $"ExecuteSendGoalNotification_{empresa}_vendas_cardDashboardItem1_{id}";
        using (var connection = JobStorage.Current.GetConnection())
        {
            var job = Assert.Single(connection.GetRecurringJobs(), j => j.Id == jobId);
            Assert.Equal("*/30 * * * *", job.Cron);
            Assert.Equal(nameof(NotificacoesMetasDashboardJob.ExecuteSendGoalNotification), job.Job.Method.Name);
        }

        RecurringJob.TriggerJob(jobId);
        for (int i = 0; i < 120 && Texts(api).Count == 0; i++) await Task.Delay(500);
        Assert.Equal(new[] { "Vendas em 300" }, Texts(api));
        RecurringJob.RemoveIfExists(jobId);
    }

    // Checking a dashboard's goals runs the goal of each component marked with one and answers what it notified.
    [Fact]
    public async Task Checking_a_dashboards_goals_answers_the_goal_reached()
    {
        using var api = ZApi();
        string empresa = Company(api);
        CardDashboard(empresa, Sales(("rui", 300, 0, "2026-01-05")));
        long id = Alert(empresa, "cardDashboardItem1", "Valor", ">", "", "200", "Vendas em #Valor#", "whats", Today);
        string formatacao = Path.Combine(AppFactory.WorkDir, empresa, "intranet", "vendas", "formatacoes", "d1");
        Directory.CreateDirectory(formatacao);
        File.WriteAllText(Path.Combine(formatacao, "cardDashboardItem1.ini"), "[cardDashboardItem1]\nmeta-notificacao = " + id + "\n");

        var metas = await PostJson(LoggedIn(("login", "ana"), ("lempresa", empresa), ("modulo", "vendas")), "/DefaultWeb/VerificarMetas", new { projeto = "vendas", dashboard = "d1", id });
        var meta = Assert.Single(metas.GetProperty("metas").EnumerateArray());
        Assert.Equal("cardDashboardItem1", meta.GetProperty("componenteId").GetString());
        Assert.Equal("Vendas em 300", meta.GetProperty("mensagem").GetString());
        Assert.Contains("(Valor) 300 > 200 (", meta.GetProperty("condicao").GetString());
        Assert.Equal(new[] { "Vendas em 300" }, Texts(api));
    }

    // Rule: a goal is only checked on its allowed weekdays.
    [Fact]
    public async Task A_goal_outside_its_weekdays_sends_nothing()
    {
        using var api = ZApi();
        string empresa = Company(api);
        CardDashboard(empresa, Sales(("rui", 300, 0, "2026-01-05")));
        string otherDay = (((int)DateTime.Now.DayOfWeek + 1) % 7).ToString();
        long id = Alert(empresa, "cardDashboardItem1", "Valor", ">", "", "1", "Vendas em #Valor#", "whats", otherDay);

        Assert.Equal("Condição não atendida — nenhuma notificação enviada.", await TestAlert(LoggedIn(("login", "ana"), ("lempresa", empresa)), id, "cardDashboardItem1"));
        Assert.Empty(api.Requests);
    }

    // Rule: purchase suggestion — stock plus open purchases below the desired coverage are bought up to it.
    [Fact]
    public void The_purchase_suggestion_agent_lists_only_products_below_their_coverage()
    {
        using var api = ZApi();
        string empresa = Company(api);
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        // "rui" stands for a product here: sold 60 in the 30-day window (2 a day), stock 10 (meta column).
        string db = Sales(("rui", 30, 10, today), ("rui", 30, 10, DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd")), ("eva", 3, 500, today));
        long id = Agent(empresa, db, new
        {
            tipo = "SugestaoCompras",
            mapeamento = new { Codigo = "vendedor", Descricao = "vendedor", DataVenda = "data", QtdVendida = "valor", EstoqueAtual = "meta" },
            parametros = new { periodoVendasDias = 30, diasDesejadosPadrao = 15 }
        }, ">", "", "0", "#Descricao#: comprar #SugestaoCompra#", "@SugestaoCompra");

        var result = Assert.Single(new NotificacoesMetasDashboardJob().ExecutarAgenteQueryAgora("", empresa, "vendas", "ana", id, "retorno"));
        // 2 a day for 15 days = 30 needed, 10 in stock: buy 20; "eva" covers 5000 days and is left out.
        Assert.Equal("rui: comprar 20", result.Mensagem.Trim());
    }

    // Rule: grouped by month, the top group is kept and the rest consolidated as "Outros".
    [Fact]
    public void Grouping_by_month_keeps_the_top_groups_and_consolidates_the_others()
    {
        using var api = ZApi();
        string empresa = Company(api);
        string db = Sales(("rui", 60, 0, "2026-01-05"), ("eva", 40, 0, "2026-01-20"), ("ivo", 300, 0, "2026-02-03"), ("rui", 7, 0, "2025-12-30"));
        long id = Agent(empresa, db, new { tipo = "ConsultaAgregada", mapeamento = new { Principal = "valor", Data = "data" }, granularidade = "month", ordem = "desc", limiteResultados = 2, consolidarOutros = true },
            ">", "", "", "#Grupo#: #ValorCalculado#");

        var result = Assert.Single(new NotificacoesMetasDashboardJob().ExecutarAgenteQueryAgora("", empresa, "vendas", "ana", id, "retorno"));
        Assert.Equal("2026-02: 300\n\n2026-01: 100\n\nOutros: 7", result.Mensagem.Replace("\r", ""));
    }

    // Error path: an agent whose connection is not registered returns the error instead of sending.
    [Fact]
    public void An_agent_without_its_connection_returns_the_error_and_sends_nothing()
    {
        using var api = ZApi();
        string empresa = Company(api);
        string dados = JsonSerializer.Serialize(new { nome = "Metas", conexao = "sumida", query = "select 1" });
        long id = Alert(empresa, "AGENTE_QUERY", "ValorCalculado", ">", "", "1", "x", "whats", Today, dados);

        var result = Assert.Single(new NotificacoesMetasDashboardJob().ExecutarAgenteQueryAgora("", empresa, "vendas", "ana", id, "whats"));
        Assert.Equal("Erro AGENTE_QUERY: Conexão 'sumida' não encontrada.", result.Condicao);
        Assert.Empty(api.Requests);
    }

    // A free question with no comparison, once its AI reading is confirmed over WhatsApp, answers each group's value.
    [Fact]
    public async Task A_free_question_without_comparison_answers_the_value_of_each_group()
    {
        using var api = ZApi();
        string empresa = Company(api);
        string conexao = Name("c");
        Exec("Conexoes.db", "INSERT INTO conexoes(nome, empresa, tipo, cstring) VALUES(@n,@e,'sqlite',@cs)", ("@n", conexao), ("@e", empresa),
            ("@cs", "Data Source=" + Sales(("A", 50, 0, "2026-01-05"), ("B", 70.25, 0, "2026-01-06"), ("A", 30, 0, "2026-01-07"))));
        // The AI's reading of "Quanto vendemos por loja?" as the agents store it before the user confirms: sum of valor by vendedor.
        new BaseController().set_sqlite("agente_whats_criacao_5511987654321", JsonSerializer.Serialize(new
        {
            Etapa = "confirmar_inferencia", SomentePergunta = true, Objetivo = "Quanto vendemos por loja?", PerguntaUsuario = "Quanto vendemos por loja?",
            Conexao = conexao, Query = "select * from vendas", Campos = new[] { "vendedor", "valor", "meta", "data" }, CampoValor = "valor", OperacaoPrincipal = "sum", CampoGrupo = "vendedor"
        }));

        var confirma = new { type = "ReceivedCallback", phone = "5511987654321", messageId = Name("m"), text = new { message = "1" } };
        Assert.Equal(HttpStatusCode.OK, (await factory.Browser().PostAsJsonAsync("/envioWhats?lempresa=" + empresa, confirma)).StatusCode);
        string resposta = Assert.Single(Texts(api));
        Assert.Contains("A: 80", resposta);
        Assert.Contains("B: 70,25", resposta);
    }

    // The notification job logs and fails when its item's connection can't be built (a mysql server "::1" has no port after its first colon).
    [Fact]
    public void The_notification_job_logs_and_fails_when_its_connection_cannot_be_built()
    {
        var b = new BaseController();
        string empresa = Name("nt"), raiz = Path.Combine(AppFactory.WorkDir, Name("raiz")), xml = Path.Combine(raiz, "dashboard1.xml");
        Directory.CreateDirectory(Path.Combine(raiz, empresa, "TXTs"));
        File.WriteAllText(Path.Combine(raiz, empresa, "TXTs", $"config_{empresa}.ini"), $"erp_tipo={b.clsCrypto("mysql", true)}\nerp_servidor={b.clsCrypto("::1", true)}\n");
        File.WriteAllText(xml, "<Dashboard><DataSources><SqlDataSource Name=\"Vendas\" ComponentName=\"sqlDataSource1\"><Connection Name=\"erp\" FromAppConfig=\"true\" />" +
            "<Query Type=\"CustomSqlQuery\" Name=\"Q\"><Sql>select 1</Sql></Query></SqlDataSource></DataSources><Items><Grid ComponentName=\"gridDashboardItem1\" DataSource=\"sqlDataSource1\" DataMember=\"Q\" /></Items></Dashboard>");
        Assert.Throws<FormatException>(() => new Notificacao_Class().notificacao(raiz, xml, "ana", "dashboard1", empresa, "vendas", "", "", "", ""));
        Assert.Contains("Nome= Erro na notificação:  " + empresa + " ", File.ReadAllText(Path.Combine(b.mpathr(), "log", "log_geral.txt")));
    }
}
