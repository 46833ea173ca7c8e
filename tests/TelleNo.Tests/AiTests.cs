/*
 * Drives the AI assistant screens, the financial auditor and the model warm-up end to end over
 * HTTP against the shared running program. Each test opens a session whose cookie-bound context
 * holds a login, a company and a module. Helpers build a SQLite file with given content and
 * register it as a company connection through the program's own save route, register an
 * application row of a given type, and build an agent that compares two columns of each row. The
 * auditor tests follow one path: set the ERP source, preview and confirm a bank statement, run
 * reconciliation, then read and update the resulting cases. Outbound calls are caught by a local
 * HTTP listener or by recording outgoing request bodies, so no outside service has to answer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>AI assistants and the financial auditor: MyBI_AI, AssistentePessoal, AuditorFinanceiro, WarmupHelper.</summary>
[Collection("app")]
public class AiTests
{
    /// <summary>
    /// Tests in the "app" collection receive this factory through the constructor, so they all work
    /// against the same running program and data directory.
    /// </summary>
    readonly AppFactory factory;
    public AiTests(AppFactory factory) => this.factory = factory;

    /// <summary>A browser whose context (bound to its cookie) holds the given login, company and module.</summary>
    HttpClient Session(string empresa, string modulo, string login = "adm") =>
        TestSupport.Session(factory, ("login", login), ("adm", "sim"), ("lempresa", empresa), ("modulo", modulo));

    /// <summary>A SQLite database with the given content, saved as a connection of the company through the program's own route.</summary>
    async Task<string> Conexao(HttpClient c, string sql)
    {
        // The connection name also names the .db file in the data directory, so each call gets a
        // file of its own.
        string nome = Name("ai_");
        string file = Path.Combine(AppFactory.DataDir, nome + ".db");
        // Exec runs the given SQL against that file, which creates the file and its tables before
        // the connection is saved.
        Exec(file, sql);
        // The connection is saved as type sqlite with the file path in servidor and every other
        // field empty. The assertion passes the whole answer as its message, so a refusal shows
        // the reason.
        var saved = await PostJson(c, "/Conexoes/btnSalvar", new { nome, tipo = "sqlite", usuario = "", servidor = file, datasource = "", login = "", senha = "", cstring = "" });
        Assert.True(saved.GetProperty("status").GetBoolean(), saved.ToString());
        return nome;
    }

    /// <summary>
    /// The module name is stored as its friendly name too. The tipomodulo value matters: the last
    /// auditor test shows that a module of type BI is answered 403 by the auditor API.
    /// </summary>
    static void Aplicativo(string empresa, string modulo, string tipomodulo) =>
        Exec(Path.Combine(AppFactory.DataDir, "Aplicativos.db"),
            "insert into aplicativos (empresa, modulo, amigavel, tipomodulo) values (@e, @m, @m, @t)",
            ("@e", empresa), ("@m", modulo), ("@t", tipomodulo));

    /// <summary>
    /// This agent flags each row whose saldo is below its minimo and puts the row's produto value
    /// in place of #produto# in the message. EndpointErp stays empty unless a test sends the result
    /// to a receiver.
    /// </summary>
    static AgenteConfig Agente(string conexao, string endpoint = "") => new()
    {
        Id = "a1", Nome = "Estoque baixo", Conexao = conexao, Query = "select produto, saldo, minimo from estoque",
        Campo1 = "saldo", Operador = "<", TipoComparacao = "campo", Campo2 = "minimo",
        Mensagem = "Produto #produto# abaixo do mínimo", EndpointErp = endpoint
    };

    // The assistant's screen, its agent run over a company connection, the export and the send to the ERP.
    [Fact]
    public async Task MyBI_AI_runs_an_agent_exports_it_and_sends_it_to_the_ERP()
    {
        var c = Session("EMPAI", "MYBI_AI");
        // Only Parafuso (2 < 10) is below its minimum, while Porca (50 ≥ 10) is not, so the agent
        // should report exactly one row.
        var conexao = await Conexao(c, "create table estoque (produto text, saldo real, minimo real); insert into estoque values ('Parafuso', 2, 10), ('Porca', 50, 10);");

        var page = await c.GetAsync("/MyBI_AI");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The page lists the company's connections, so the one just saved appears by name.
        Assert.Contains(conexao, await page.Content.ReadAsStringAsync());

        // AgenteId picks which agent in the list runs, so "a1" must match the Id set in Agente.
        var req = new ExecutarAgentesRequest { Modulo = "MYBI_AI", AgenteId = "a1", Agentes = { Agente(conexao) } };
        var run = await PostJson(c, "/MyBI_AI/Executar", req);
        Assert.True(run.GetProperty("sucesso").GetBoolean(), run.ToString());
        var res = run.GetProperty("resultados")[0];
        Assert.Equal(1, res.GetProperty("Quantidade").GetInt32());
        Assert.Equal("Produto Parafuso abaixo do mínimo", res.GetProperty("Mensagem").GetString());

        // The export takes the agents themselves and answers JSON that carries the flagged row's
        // data.
        var json = await c.PostAsJsonAsync("/MyBI_AI/Exportar", new ExportarAgentesRequest { Modulo = "MYBI_AI", Formato = "json", Agentes = { Agente(conexao) } });
        Assert.Equal("application/json", json.Content.Headers.ContentType?.MediaType);
        Assert.Contains("Parafuso", await json.Content.ReadAsStringAsync());

        // The local listener answers every request with fixed JSON and records each one as text
        // whose first line is the URL, as the assertions below rely on.
        using var erp = LocalApi.Start(_ => ("application/json", "{\"recebido\":true}"));
        var sent = await PostJson(c, "/MyBI_AI/EnviarErp", new ExecutarAgentesRequest { Modulo = "MYBI_AI", AgenteId = "a1", Agentes = { Agente(conexao, erp.Url + "agentes") } });
        Assert.True(sent.GetProperty("sucesso").GetBoolean(), sent.ToString());
        // The receiver's body comes back unchanged in resposta. The single recorded request shows
        // one post was made to the agent's endpoint, carrying the flagged row.
        Assert.Equal("{\"recebido\":true}", sent.GetProperty("resposta").GetString());
        Assert.StartsWith(erp.Url + "agentes\n", erp.Requests.Single().ToString());
        Assert.Contains("Parafuso", erp.Requests.Single().ToString());
    }

    [Fact]
    public async Task MyBI_AI_refuses_a_write_query_and_an_empty_selection()
    {
        var c = Session("EMPAI", "MYBI_AI");
        // Connection "x" is never created, so this refusal comes from the query text alone: a
        // statement other than SELECT is rejected.
        var w = await PostJson(c, "/MyBI_AI/TestarQuery", new TestarQueryRequest { Conexao = "x", Query = "delete from estoque" });
        Assert.False(w.GetProperty("sucesso").GetBoolean());
        Assert.Contains("SELECT", w.GetProperty("erro").GetString());

        // Two statements joined by a semicolon are refused even though each one is a select.
        var two = await PostJson(c, "/MyBI_AI/TestarQuery", new TestarQueryRequest { Conexao = "x", Query = "select 1; select 2" });
        Assert.Contains("somente", two.GetProperty("erro").GetString());

        // "nada" matches no agent in the list, so nothing runs and the answer says no agent was
        // found.
        var none = await PostJson(c, "/MyBI_AI/Executar", new ExecutarAgentesRequest { AgenteId = "nada", Agentes = { Agente("x") } });
        Assert.False(none.GetProperty("sucesso").GetBoolean());
        Assert.Contains("Nenhum agente", none.GetProperty("erro").GetString());
    }

    // The assistant's data sources (saved, tested, listed, deleted) and its permission centre.
    [Fact]
    public async Task MyBI_AI_data_source_is_saved_tested_listed_and_deleted()
    {
        // A company of its own keeps this test's list of data sources apart, so Single() and the
        // final Empty() hold.
        var c = Session("EMPAI2", "MYBI_AI");
        var conexao = await Conexao(c, "create table estoque (produto text, saldo real); insert into estoque values ('Parafuso', 2);");
        var fonte = new FonteDadosAgenteRequest { Nome = "Estoque", Conexao = conexao, Query = "select produto, saldo from estoque" };

        Assert.True((await PostJson(c, "/MyBI_AI/SalvarFonteDados", fonte)).GetProperty("sucesso").GetBoolean());
        var teste = await PostJson(c, "/MyBI_AI/TestarFonteDados", fonte);
        Assert.True(teste.GetProperty("sucesso").GetBoolean(), teste.ToString());
        // The user's login, put in the query by its marker, may hold a quote.
        var porLogin = await PostJson(Session("EMPAI2", "MYBI_AI", "d'avila"), "/MyBI_AI/TestarFonteDados", new FonteDadosAgenteRequest { Conexao = conexao, Query = "select produto from estoque where '#login#' = 'd''avila'" });
        // Success shows the login's quote did not break the SQL once #login# was put in its place.
        Assert.True(porLogin.GetProperty("sucesso").GetBoolean(), porLogin.ToString());
        var lista = await GetJson(c, "/MyBI_AI/FontesDados");
        var salva = lista.EnumerateArray().Single();
        Assert.Equal("Estoque", salva.GetProperty("Nome").GetString());

        // The group's users are given as one semicolon-separated string.
        var grupo = await PostJson(c, "/MyBI_AI/SalvarGrupoPermissoes", new GrupoPermissoesRequest { Nome = "Compras", Usuarios = "ana;bia" });
        Assert.True(grupo.GetProperty("sucesso").GetBoolean(), grupo.ToString());
        // The permission names a subject and points at the saved source by its numeric id, sent as
        // text.
        var perm = await PostJson(c, "/MyBI_AI/SalvarPermissaoAssistente", new PermissaoAssistenteRequest { Sujeito = "ana", RecursoId = salva.GetProperty("Id").GetInt64().ToString(), PodeUsar = true });
        Assert.True(perm.GetProperty("sucesso").GetBoolean(), perm.ToString());
        var central = await GetJson(c, "/MyBI_AI/CentralPermissoes");
        Assert.Equal("ana", central.GetProperty("grupos").EnumerateArray().Single().GetProperty("sujeito").GetString());
        Assert.Equal("Estoque", central.GetProperty("agentes").EnumerateArray().Single().GetProperty("nome").GetString());

        // An agent whose setup is kept as JSON inside a JSON string still holds the source.
        var agente = (long)Scalar("Alertas.db", "INSERT INTO Alertas(Empresa, ComponenteId, CampoWhats) VALUES('EMPAI2','AGENTE_QUERY',@c); SELECT last_insert_rowid();",
            ("@c", JsonSerializer.Serialize(JsonSerializer.Serialize(new { fonteDadosId = salva.GetProperty("Id").GetInt64() }))))!;
        // While the alert row refers to the source's id, deleting the source is refused. Removing
        // that row on the next line lets the deletion go through.
        Assert.False((await PostJson(c, "/MyBI_AI/ExcluirFonteDados", new FonteDadosIdRequest { Id = salva.GetProperty("Id").GetInt64() })).GetProperty("sucesso").GetBoolean());
        Exec("Alertas.db", "DELETE FROM Alertas WHERE id=@id", ("@id", agente));

        var del = await PostJson(c, "/MyBI_AI/ExcluirFonteDados", new FonteDadosIdRequest { Id = salva.GetProperty("Id").GetInt64() });
        Assert.True(del.GetProperty("sucesso").GetBoolean(), del.ToString());
        // After the deletion the company has no data sources left.
        Assert.Empty((await GetJson(c, "/MyBI_AI/FontesDados")).EnumerateArray());
    }

    // The personal assistant's page and its logout.
    [Fact]
    public async Task Personal_assistant_shows_the_login_and_logs_out()
    {
        // The login passed here is the text the page is expected to show.
        var c = Session("EMPAI", "MYBI_AI", "maria");
        var page = await c.GetAsync("/AssistentePessoal/Index");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("maria", await page.Content.ReadAsStringAsync());

        // Sair is posted with an empty form and answers JSON with success set.
        var sair = await c.PostAsync("/AssistentePessoal/Sair", new FormUrlEncodedContent(new Dictionary<string, string>()));
        Assert.Equal(HttpStatusCode.OK, sair.StatusCode);
        Assert.True((await sair.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        // After logout the same cookie no longer brings the login onto the page, so the context
        // bound to it was cleared.
        Assert.DoesNotContain("maria", await (await c.GetAsync("/AssistentePessoal/Index")).Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A semicolon-separated statement with a header and five lines, using decimal commas. Lines D4
    /// (-120) and D5 (-180) add up to 300, which is the ERP's NF3 entry, and D2 (-12,50) is a bank
    /// fee with no ERP entry.
    /// </summary>
    const string Extrato = "Data;Descricao;Valor;Documento\n05/03/2026;PAGAMENTO ACME;-100,00;D1\n06/03/2026;TARIFA BANCARIA;-12,50;D2\n07/03/2026;RECEBIMENTO CLIENTE;250,00;D3\n10/03/2026;PARCELA 1 BETA;-120,00;D4\n11/03/2026;PARCELA 2 BETA;-180,00;D5\n";

    /// <summary>
    /// The statement goes in the "arquivo" field under the given file name, with the bank and
    /// account as plain form fields.
    /// </summary>
    static MultipartFormDataContent Arquivo(string texto, string nome = "extrato.csv") => new()
    {
        { new ByteArrayContent(Encoding.UTF8.GetBytes(texto)), "arquivo", nome },
        { new StringContent("Banco X"), "banco" },
        { new StringContent("12345"), "conta" }
    };

    /// <summary>A company with an AuditorFinanceiro module whose ERP source is a SQLite connection of its own.</summary>
    async Task<HttpClient> Auditor(string empresa)
    {
        // The module is registered with type AuditorFinanceiro, which the auditor routes require.
        Aplicativo(empresa, "AUDIT", "AuditorFinanceiro");
        var c = Session(empresa, "AUDIT");
        // Four ERP rows: NF1, NF2 and NF3 are settled and match the statement, while NF4 is open,
        // has no settlement date and has no bank line.
        var conexao = await Conexao(c, @"create table mov (EMPRESA_ID text, DOCUMENTO text, TIPO_MOVIMENTO text, DATA_EMISSAO text, DATA_VENCIMENTO text, DATA_BAIXA text, VALOR real, CONTA_ID text, PESSOA text, STATUS text);
insert into mov values ('E','NF1','PAGAR','2026-03-01','2026-03-05','2026-03-05',100,'','ACME','BAIXADO'),
 ('E','NF2','RECEBER','2026-03-01','2026-03-07','2026-03-07',250,'','Cliente','BAIXADO'),
 ('E','NF3','PAGAR','2026-03-01','2026-03-10','2026-03-10',300,'','Beta','BAIXADO'),
 ('E','NF4','RECEBER','2026-03-01','2026-03-08',null,999,'','Gama','ABERTO');");
        // The ERP source is the saved connection with erp "outros" and a plain select over mov.
        // The answer's ok flag confirms it was stored.
        var fonte = await PostJson(c, "/AuditorFinanceiro/api/fonte-dados", new { conexao, usuarioConexao = "", erp = "outros", query = "select * from mov" });
        Assert.True(fonte.GetProperty("ok").GetBoolean());
        return c;
    }

    // Import a bank statement, reconcile it with the ERP, list and work the cases and the trail.
    [Fact]
    public async Task Auditor_imports_reconciles_and_lists_cases_and_events()
    {
        var c = await Auditor("EMPAUD1");
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/AuditorFinanceiro")).StatusCode);

        // Preview parses the upload and returns its line count and a previewId. The statement
        // becomes a lot only when that id is confirmed on the next line.
        var previa = await c.PostAsync("/AuditorFinanceiro/api/extratos/previsualizar", Arquivo(Extrato));
        var p = await previa.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(5, p.GetProperty("quantidade").GetInt32());
        var lote = (await PostJson(c, "/AuditorFinanceiro/api/extratos/confirmar", new { previewId = p.GetProperty("previewId").GetString() })).GetProperty("lote").GetProperty("id").GetString();

        var r = await PostJson(c, "/AuditorFinanceiro/api/conciliacao/executar", new { loteId = lote });
        // All four ERP rows are read, whether open or settled.
        Assert.Equal(4, r.GetProperty("movimentosErp").GetInt32());
        Assert.Equal(3, r.GetProperty("conciliados").GetInt32());   // NF1 1:1, NF2 1:1, NF3 = D4 + D5 (1:N)
        Assert.Equal(1, r.GetProperty("investigar").GetInt32());    // NF4 has no bank line
        Assert.Equal(1, r.GetProperty("semRegistro").GetInt32());   // the bank fee has no ERP entry

        // The status filter returns only the fee's case.
        var tarifa = (await GetJson(c, "/AuditorFinanceiro/api/casos?status=sem_registro")).EnumerateArray().Single();
        var id = tarifa.GetProperty("id").GetString();
        // The bank value keeps its sign, so the fee stays negative.
        Assert.Equal(-12.5m, tarifa.GetProperty("valorBanco").GetDecimal());
        var caso = await GetJson(c, "/AuditorFinanceiro/api/casos/" + id);
        Assert.Equal("D2", caso.GetProperty("movimentosBanco")[0].GetProperty("documento").GetString());

        // The status change returns the updated case, and its note goes with it.
        var upd = await PostJson(c, "/AuditorFinanceiro/api/casos/" + id + "/status", new { status = "resolvido", observacao = "tarifa lançada" });
        Assert.Equal("resolvido", upd.GetProperty("caso").GetProperty("status").GetString());
        var trilha = (await GetJson(c, "/AuditorFinanceiro/api/trilha")).EnumerateArray().Select(e => e.GetProperty("tipo").GetString()).ToList();
        // The trail lists events newest first: the case update, then the reconciliation, then the
        // import.
        Assert.Equal(new[] { "caso_atualizado", "conciliacao_executada", "extrato_importado" }, trilha);
        var painel = await GetJson(c, "/AuditorFinanceiro/api/painel");
        Assert.True(painel.GetProperty("fonteConfigurada").GetBoolean());
        // The panel's lot counts NF4 as the one case to investigate.
        Assert.Equal(1, painel.GetProperty("lotes")[0].GetProperty("totalInvestigar").GetInt32());
    }

    [Fact]
    public async Task Auditor_refuses_a_repeated_file_a_bad_status_and_a_module_of_another_type()
    {
        var c = await Auditor("EMPAUD2");
        var p = await (await c.PostAsync("/AuditorFinanceiro/api/extratos/previsualizar", Arquivo(Extrato))).Content.ReadFromJsonAsync<JsonElement>();
        await PostJson(c, "/AuditorFinanceiro/api/extratos/confirmar", new { previewId = p.GetProperty("previewId").GetString() });
        // Uploading the same statement again after it was confirmed is answered 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await c.PostAsync("/AuditorFinanceiro/api/extratos/previsualizar", Arquivo(Extrato))).StatusCode);
        // A .pdf file name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsync("/AuditorFinanceiro/api/extratos/previsualizar", Arquivo("x", "extrato.pdf"))).StatusCode);
        // An empty lot id is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/AuditorFinanceiro/api/conciliacao/executar", new { loteId = "" })).StatusCode);
        // "apagado" is not an accepted status, so the answer is 400 even though case "x" does not
        // exist.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/AuditorFinanceiro/api/casos/x/status", new { status = "apagado" })).StatusCode);

        Aplicativo("EMPAUD2", "VENDAS", "BI");
        var outro = Session("EMPAUD2", "VENDAS");
        // A module of the same company but of type BI is answered 403 by the auditor API.
        Assert.Equal(HttpStatusCode.Forbidden, (await outro.GetAsync("/AuditorFinanceiro/api/casos")).StatusCode);
    }

    // A question about a case goes to the AI (OpenAI, a public host fixed in the code): run up to that call.
    [Fact]
    public async Task Auditor_question_is_refused_when_too_long_and_sent_to_the_AI_otherwise()
    {
        var c = await Auditor("EMPAUD3");
        var p = await (await c.PostAsync("/AuditorFinanceiro/api/extratos/previsualizar", Arquivo(Extrato.Replace("2026", "2025")))).Content.ReadFromJsonAsync<JsonElement>();
        var lote = (await PostJson(c, "/AuditorFinanceiro/api/extratos/confirmar", new { previewId = p.GetProperty("previewId").GetString() })).GetProperty("lote").GetProperty("id").GetString();
        await PostJson(c, "/AuditorFinanceiro/api/conciliacao/executar", new { loteId = lote });
        // Any case can be asked about, so the first one listed is used.
        var id = (await GetJson(c, "/AuditorFinanceiro/api/casos")).EnumerateArray().First().GetProperty("id").GetString();

        // 2001 characters is one over the limit, and the error text states the limit as 2.000.
        var longa = await c.PostAsJsonAsync("/AuditorFinanceiro/api/casos/" + id + "/analisar", new { pergunta = new string('a', 2001) });
        Assert.Equal(HttpStatusCode.BadRequest, longa.StatusCode);
        Assert.Contains("2.000", await longa.Content.ReadAsStringAsync());

        // No key and no route to api.openai.com here: the AI gives no analysis and the screen is told so.
        var curta = await c.PostAsJsonAsync("/AuditorFinanceiro/api/casos/" + id + "/analisar", new { pergunta = "Por que não conciliou?" });
        Assert.Equal(HttpStatusCode.BadRequest, curta.StatusCode);
        Assert.Contains("IA configurada", await curta.Content.ReadAsStringAsync());
    }

    // The model warm-up posts to the local model server named by the url_ollama setting and logs.
    [Fact]
    public async Task Warmup_reaches_the_model_server_of_the_setting_and_logs()
    {
        factory.Services.GetRequiredService<IHttpContextAccessor>();
        var config = Path.Combine(AppFactory.DataDir, "Config.db");
        // The local listener answers every call with an embedding JSON, which the helper logs on
        // success.
        using var ollama = LocalApi.Start(_ => ("application/json", "{\"embedding\":[0.1,0.2]}"));
        // "insert or replace" overwrites any url_ollama value already stored. The URL points the
        // helper at the local listener.
        Exec(config, "insert or replace into config (key, value) values ('url_ollama', @v)", ("@v", ollama.Url));

        var log = new StringWriter();
        var console = Console.Out;
        // Console output goes to a synchronized writer so the helper's log lines can be checked.
        // The finally block restores the console and removes the setting so later tests see
        // neither.
        Console.SetOut(TextWriter.Synchronized(log));
        try
        {
            await WarmupHelper.WarmupEmbeddingModelAsync("nomic-embed-text");
            await WarmupHelper.WarmupEmbeddingModelAsync("nomic-embed-text");   // already warm: nothing sent
            await WarmupHelper.WarmupChatModelAsync("llama3");
            // Port 1 on loopback does not answer here, so the second chat warm-up fails and logs
            // its failure.
            Exec(config, "update config set value='http://127.0.0.1:1' where key='url_ollama'");
            await WarmupHelper.WarmupChatModelAsync("llama3");
        }
        finally
        {
            Console.SetOut(console);
            Exec(config, "delete from config where key='url_ollama'");
        }

        // Two requests reach the listener: one embeddings call (the repeated one sends nothing)
        // and one chat call. The last chat call goes to the other address instead.
        Assert.Equal(2, ollama.Requests.Count);
        // Each recorded request starts with its URL followed by a newline, then its body.
        Assert.StartsWith(ollama.Url + "api/embeddings\n", ollama.Requests[0].ToString());
        Assert.Contains("\"model\":\"nomic-embed-text\"", ollama.Requests[0].ToString());
        Assert.StartsWith(ollama.Url + "api/chat\n", ollama.Requests[1].ToString());
        Assert.Contains("\"stream\":false", ollama.Requests[1].ToString());
        var text = log.ToString();
        Assert.Contains("[WARMUP OK] {\"embedding\":[0.1,0.2]}", text);
        Assert.Contains("✅ Warmup do modelo llama3 concluído.", text);
        Assert.Contains("❌ Warmup do modelo llama3 falhou:", text);
    }

    // The dashboard suggestion's form fields reach the prompt sent to the AI
    // (OpenAI, a public host fixed in the code: run up to the call).
    [Fact]
    public async Task Dashboard_suggestion_sends_the_form_fields_to_the_AI()
    {
        // OutgoingHosts records the bodies of outgoing requests while it is in scope, so the
        // prompt can be checked without any answer from the AI.
        using var chamadas = new OutgoingHosts();
        // With prompts empty, the prompt is built from the module, dashboard name and bases fields
        // alone.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["modulo"] = "Vendas", ["nomedashboard"] = "Ranking de lojas", ["bases"] = "loja;valor", ["prompts"] = "" });
        Assert.True((await Session("EMPAI", "BI").PostAsync("/DefaultWeb/SugestaoIA", form)).IsSuccessStatusCode);
        Assert.Contains(chamadas.Bodies, b => b.Contains("módulo: Vendas.") && b.Contains("relatório: Ranking de lojas.") && b.Contains("Base:loja;valor."));
    }

    // A GerarIASaude request carrying tp (here the log screen's error analysis) is
    // answered by Ai: the trace goes to the AI (OpenAI, not reached from here) and the call's
    // (failed) answer comes back as the result's message, not as the support ticket's fixed text.
    [Fact]
    public async Task Log_analysis_through_GerarIASaude_is_answered_by_Ai()
    {
        using var chamadas = new OutgoingHosts();
        // The body is a JSON string holding an exception message and a stack trace line.
        var r = await PostJson(Session("EMPAI", "BI"), "/Mostrarlog/AnalisarIA", "System.InvalidOperationException: Fonte Vendas sem conexao\n--- End of stack trace from previous location ---");
        // The call's failed answer still gives a non-empty message.
        Assert.NotEqual("", r.GetProperty("mensagem").GetString());
        Assert.Contains(chamadas.Bodies, b => b.Contains("Analise esse erro") && b.Contains("Fonte Vendas sem conexao"));
    }
}
