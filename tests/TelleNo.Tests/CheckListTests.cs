/*
 * Drives the MyCheckList module over HTTP against the shared test host, with one fact per feature:
 * checklist editing and versions, runs with evidence and reports, workflows, schedules, IoT rules,
 * flags and demo data, WhatsApp runs, validation, access and AI calls. The constructor seeds
 * templates, an authorisation row and an application row before each fact. Browser builds clients
 * whose session context carries login, tenant, module and role flags, so one fact can act as
 * several users. Ok, Question and Published shorten the requests most facts repeat. The facts
 * share one data folder, so the seeding is written to be repeatable.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;
using static TelleNo.Tests.TestSupport;

namespace TelleNo.Tests;

/// <summary>
/// The MyCheckList module through HTTP, as a creator ("ana", authorised for the application in
/// autorizados) and as the global administrator.
/// </summary>
[Collection("app")]
public class CheckListTests
{
    /// <summary>
    /// Tenant and module every default browser and seeded row point at; the authorisation and
    /// application rows in the constructor use the same two values, so changing one side alone
    /// leaves the creator unauthorised.
    /// </summary>
    const string Tenant = "acme", Module = "Inspecoes";
    /// <summary>
    /// Shared through the "app" collection, so every fact talks to the same host and the same
    /// databases.
    /// </summary>
    readonly AppFactory factory;

    /// <summary>
    /// xUnit builds a new instance for each fact, so this seeding runs before every test and must
    /// tolerate rows left behind by earlier ones.
    /// </summary>
    public CheckListTests(AppFactory factory)
    {
        this.factory = factory;
        // The program reads its template library from its working folder, as deployed.
        var root = factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        // Copies the template folder from the content root into the working folder the host reads;
        // the clone step in the first fact needs at least one template there.
        CopyFolder(Path.Combine(root, "Templates", "MyCheckList"), Path.Combine(AppFactory.WorkDir, "Templates", "MyCheckList"));
        // INSERT OR IGNORE keeps the repeated seeding from failing or duplicating once the
        // creator's authorisation row exists.
        Exec("Usuarios_Projetos.db", "INSERT OR IGNORE INTO autorizados(projeto,usuario,empresa) VALUES('Inspecoes','ana','acme')");
        // The count guard inserts the application row only once per tenant, so the settings fact,
        // which renames it, reads back a single row.
        if (Convert.ToInt32(Scalar("Aplicativos.db", "SELECT COUNT(*) FROM aplicativos WHERE empresa='acme'")) == 0)
            Exec("Aplicativos.db", "INSERT INTO aplicativos(empresa,modulo,tipomodulo,amigavel) VALUES('acme','Inspecoes','MyCheckList','Inspeções da loja')");
    }

    /// <summary>
    /// A browser whose context holds what the log-in stores (company, login, module and the flags
    /// the module reads), in the program's own context store.
    /// </summary>
    HttpClient Browser(string login, bool admin = false, bool creator = true, string tenant = Tenant, string module = Module) =>
        Session(factory, factory.CreateClient(new() { AllowAutoRedirect = false, HandleCookies = false }),
            ("lempresa", tenant), ("login", login), ("modulo", module), ("adm", admin ? "sim" : "nao"), ("criador", creator ? "sim" : "nao"));

    /// <summary>
    /// Awaits the request, then parses its body through Json, so callers can chain property lookups
    /// on the response in one expression.
    /// </summary>
    static async Task<JsonElement> Ok(Task<HttpResponseMessage> call) => await Json(await call);

    /// <summary>Forbid goes through the program's cookie scheme, which sends the browser to its access-denied page.</summary>
    static void Refused(HttpResponseMessage response)
    {
        // Needs the browser built with redirects off; with them on, the client would follow the
        // redirect and this would see the access-denied page's own status instead of the 302.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Location can be null on a malformed reply; the null then fails Contains instead of
        // throwing here.
        Assert.Contains("AccessDenied", response.Headers.Location?.OriginalString);
    }

    /// <summary>
    /// Defaults give a required yes/no question with no rule; a rule is an operator name such as
    /// "lte" or "between" plus its expected value as text, which the server parses.
    /// </summary>
    static object Question(string label, string type = "yesno", string rule = "", string expected = "", bool required = true) =>
        new { label, type, required, ruleOperator = rule, expectedValue = expected };

    /// <summary>
    /// Save returns the new id, which publish then needs; a checklist has to be published before
    /// executions or workflows can use it, as the later facts do.
    /// </summary>
    async Task<long> Published(HttpClient ana, string name, params object[] questions)
    {
        var id = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name, questions }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{id}/publish", null));
        return id;
    }

    [Fact]
    public async Task Checklist_is_created_from_scratch_and_from_a_template_edited_listed_and_deleted()
    {
        // The default browser is the authorised creator in the acme tenant and Inspecoes module.
        var ana = Browser("ana");
        // A save without an id creates a draft and returns its id.
        var id = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "Abertura da loja", questions = new[] { Question("Portas abertas?") } }))).GetProperty("id").GetInt64();
        // Saving again with that id replaces the draft's question list with two questions.
        await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { id, name = "Abertura da loja", questions = new[] { Question("Portas abertas?"), Question("Temperatura da câmara", "number", "lte", "5") } }));
        var saved = await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{id}"));
        // The expected labels are in saved order, so the read-back proves the second save replaced
        // the list rather than appending to it.
        Assert.Equal(new[] { "Portas abertas?", "Temperatura da câmara" }, saved.GetProperty("questions").EnumerateArray().Select(q => q.GetProperty("label").GetString()));

        var templates = await Ok(ana.GetAsync("/MyCheckList/api/creation/templates"));
        Assert.True(templates.GetArrayLength() > 0);
        // The first template in the library is cloned into a new checklist of the creator's own,
        // with a new id.
        var clone = (await Ok(ana.PostAsync($"/MyCheckList/api/creation/templates/{templates[0].GetProperty("id").GetInt64()}/clone", null))).GetProperty("id").GetInt64();
        // The clone has to carry the template's questions, not just its name.
        Assert.True((await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{clone}"))).GetProperty("questions").GetArrayLength() > 0);

        // The overview lists both the hand-made checklist and the clone by id.
        var listed = (await Ok(ana.GetAsync("/MyCheckList/api/overview"))).GetProperty("checklists").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()).ToList();
        Assert.Contains(id, listed); Assert.Contains(clone, listed);
        await Ok(ana.DeleteAsync($"/MyCheckList/api/checklists/{id}"));
        // After delete the id is gone from the overview, while the clone (not deleted) stays.
        Assert.DoesNotContain(id, (await Ok(ana.GetAsync("/MyCheckList/api/overview"))).GetProperty("checklists").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task Checklist_is_run_with_answers_and_evidence_completed_and_reported()
    {
        var ana = Browser("ana");
        // The first question breaches its rule when the value is above 5; the second is a photo
        // question answered only by evidence.
        var id = await Published(ana, "Recebimento", Question("Temperatura (°C)", "number", "lte", "5"), Question("Foto da carga", "photo"));
        var start = await Ok(ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id }));
        var execution = start.GetProperty("executionId").GetInt64();
        // Question ids come from the answers array in checklist order, so index 0 is the
        // temperature and index 1 the photo.
        var questions = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers").EnumerateArray().Select(q => q.GetProperty("id").GetInt64()).ToArray();

        // The upload is a four-byte body marked image/jpeg, with form field "file" and a file
        // name.
        var photo = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }) { Headers = { ContentType = new("image/jpeg") } }, "file", "carga.jpg" } };
        // Evidence is attached to the photo question by query string before completion, and its id
        // is passed again in the completion body.
        var evidence = (await Ok(ana.PostAsync($"/MyCheckList/api/executions/{execution}/evidence?questionId={questions[1]}", photo))).GetProperty("evidenceId").GetInt64();
        // Saving one answer ahead of completion, as a device would do while filling in.
        await Ok(ana.PutAsJsonAsync($"/MyCheckList/api/executions/{execution}/answers/{questions[0]}", new { value = "7" }));
        // Completion sends the full answer set: "7" for the temperature and an empty value with
        // the evidence id for the photo.
        var done = await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/complete", new { answers = new object[] { new { questionId = questions[0], value = "7" }, new { questionId = questions[1], value = "", evidenceId = evidence } } }));
        // The expected score is 50: 7 fails the lte 5 rule and the photo conforms, so one of the
        // two answers passes.
        Assert.Equal(50.0, done.GetProperty("score").GetDouble());
        // The breached temperature question is the first listed non-conformity.
        Assert.Equal("Temperatura (°C)", done.GetProperty("nonConformities")[0].GetProperty("label").GetString());

        // The stored evidence is served back by its id.
        Assert.Equal(HttpStatusCode.OK, (await ana.GetAsync($"/MyCheckList/api/evidence/{evidence}")).StatusCode);
        var html = await (await ana.GetAsync($"/MyCheckList/api/reports/executions/{execution}/html")).Content.ReadAsStringAsync();
        // The HTML report names the checklist and embeds the photo inline as a base64 data URI
        // instead of linking it.
        Assert.Contains("Recebimento", html); Assert.Contains("data:image/jpeg;base64,", html);
        var pdf = await ana.GetAsync($"/MyCheckList/api/reports/executions/{execution}/pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // A PDF body starts with the ASCII bytes "%PDF", so the first four bytes prove a PDF was
        // produced, not HTML under a PDF content type.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync(), 0, 4));
    }

    [Fact]
    public async Task Workflow_moves_from_its_checklist_step_to_approval_and_completes()
    {
        var ana = Browser("ana");
        // The workflow's first step runs this published checklist.
        var checklist = await Published(ana, "Vistoria", Question("Extintor carregado?"));
        // Two steps keyed vistoria and aprovacao, with one transition between them fired by the
        // checklist step's complete event.
        var workflow = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/workflows", new
        {
            name = "Vistoria com aprovação",
            steps = new object[] { new { stepKey = "vistoria", name = "Vistoria", stepType = "Checklist", checklistId = checklist }, new { stepKey = "aprovacao", name = "Aprovação", stepType = "Approval" } },
            transitions = new[] { new { fromStepKey = "vistoria", toStepKey = "aprovacao", @event = "complete" } }
        }))).GetProperty("id").GetInt64();
        // The workflow is published before an instance can be started from it.
        await Ok(ana.PostAsync($"/MyCheckList/api/workflows/{workflow}/publish", null));
        var instance = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/{workflow}/start", new { }))).GetProperty("instanceId").GetInt64();

        // Takes the last step row of the instance, which the test treats as the open one; after
        // the checklist completes, that is the approval step.
        async Task<JsonElement> OpenStep() => (await Ok(ana.GetAsync($"/MyCheckList/api/workflows/instances/{instance}"))).GetProperty("steps").EnumerateArray().Last();
        var step = (await OpenStep()).GetProperty("id").GetInt64();
        // Acting "start" on a checklist step opens an execution of its checklist and returns its
        // id.
        var execution = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{step}/act", new { action = "start" }))).GetProperty("executionId").GetInt64();
        var question = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers")[0].GetProperty("id").GetInt64();
        // Completing the execution fires the complete event, which moves the instance along the
        // transition to approval.
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/complete", new { answers = new[] { new { questionId = question, value = "Sim" } } }));

        var approval = await OpenStep();
        Assert.Equal("Aprovação", approval.GetProperty("step_name").GetString());
        // An approval step rejects the start action, which belongs to checklist steps.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{approval.GetProperty("id").GetInt64()}/act", new { action = "start" })).StatusCode);
        // Approving the last step, which has no outgoing transition, finishes the instance.
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{approval.GetProperty("id").GetInt64()}/act", new { action = "approve" }));
        Assert.Equal("completed", (await Ok(ana.GetAsync($"/MyCheckList/api/workflows/instances/{instance}"))).GetProperty("instance").GetProperty("status").GetString());
    }

    [Fact]
    public async Task Workflow_step_already_approved_is_not_approved_again()
    {
        var ana = Browser("ana");
        // Two approval steps and no transitions or checklist, so only approvals are exercised.
        var workflow = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/workflows", new { name = "Dupla aprovação", steps = new object[] { new { stepKey = "gerente", name = "Gerente", stepType = "Approval" }, new { stepKey = "diretoria", name = "Diretoria", stepType = "Approval" } } }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsync($"/MyCheckList/api/workflows/{workflow}/publish", null));
        var instance = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/{workflow}/start", new { }))).GetProperty("instanceId").GetInt64();
        async Task<List<JsonElement>> Steps() => (await Ok(ana.GetAsync($"/MyCheckList/api/workflows/instances/{instance}"))).GetProperty("steps").EnumerateArray().ToList();
        // The first listed step is the one approved.
        var first = (await Steps())[0].GetProperty("id").GetInt64();
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{first}/act", new { action = "approve" }));
        // A second approve on the same step must not succeed; the exact error status is left open.
        Assert.NotEqual(HttpStatusCode.OK, (await ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{first}/act", new { action = "approve" })).StatusCode);
        // Still two step rows, so the refused approval added no step to the instance.
        Assert.Equal(2, (await Steps()).Count);
    }

    [Fact]
    public async Task Scheduled_checklist_opens_slots_that_become_expected_executions()
    {
        var ana = Browser("ana");
        // Daily schedule from today to two days ahead, assigned to the creator; the dates are
        // formatted yyyy-MM-dd from the test machine's clock.
        var id = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "Ronda diária", executionMode = "scheduled", scheduleType = "daily", startDate = DateTime.Today.ToString("yyyy-MM-dd"), endDate = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"), assignedUsers = "ana", questions = new[] { Question("Luzes apagadas?") } }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{id}/publish", null));
        // A scheduled checklist cannot be started freely; a start with no slot is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id })).StatusCode);

        var slots = (await Ok(ana.GetAsync("/MyCheckList/api/overview"))).GetProperty("schedule").EnumerateArray().Where(x => x.GetProperty("checklist_id").GetInt64() == id).ToList();
        // Today through today+2 inclusive gives 3 daily slots.
        Assert.Equal(3, slots.Count);
        // Single throws unless exactly one slot is "available", which is today's; the other two
        // are in the future.
        var today = slots.Single(x => x.GetProperty("status").GetString() == "available").GetProperty("id").GetInt64();
        // Starting with the slot id ties the execution to that slot.
        var execution = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id, slotId = today }))).GetProperty("executionId").GetInt64();
        var question = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers")[0].GetProperty("id").GetInt64();
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/complete", new { answers = new[] { new { questionId = question, value = "Sim" } } }));

        var person = await Ok(ana.GetAsync("/MyCheckList/api/operations/adherence/person/ana"));
        // Entries for slots with no execution may hold a non-number execution_id, so ValueKind is
        // checked before GetInt64, which would throw on them.
        Assert.Contains(person.GetProperty("executions").EnumerateArray(), x => x.GetProperty("execution_id").ValueKind == JsonValueKind.Number && x.GetProperty("execution_id").GetInt64() == execution && x.GetProperty("status").GetString() == "completed_on_time");

        // A user's own slot is listed even behind more than 30 newer slots of other users.
        async Task<long> Ronda(string name, int from, int to, string user)
        {
            // Same shape as the first scheduled checklist, with dates offset from today by the
            // given days and one assigned user.
            var ronda = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name, executionMode = "scheduled", scheduleType = "daily", startDate = DateTime.Today.AddDays(from).ToString("yyyy-MM-dd"), endDate = DateTime.Today.AddDays(to).ToString("yyyy-MM-dd"), assignedUsers = user, questions = new[] { Question("Portão fechado?") } }))).GetProperty("id").GetInt64();
            await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{ronda}/publish", null));
            return ronda;
        }
        // One slot sixty days back for the second user, older than every slot below.
        var bias = await Ronda("Ronda da Bia", -60, -60, "bia");
        // Days -50 through -20 inclusive give 31 daily slots for the creator, all newer than the
        // second user's single slot.
        await Ronda("Ronda da Ana", -50, -20, "ana");
        // The second user is authorised only after both checklists exist.
        Exec("Usuarios_Projetos.db", "INSERT OR IGNORE INTO autorizados(projeto,usuario,empresa) VALUES('Inspecoes','bia','acme')");
        // The second user, as a non-creator, still finds the old slot among the overview's
        // schedule entries.
        Assert.Contains((await Ok(Browser("bia", creator: false).GetAsync("/MyCheckList/api/overview"))).GetProperty("schedule").EnumerateArray(), x => x.GetProperty("checklist_id").GetInt64() == bias);
    }

    [Fact]
    public async Task IoT_device_with_metric_rule_and_notification_action()
    {
        var ana = Browser("ana");
        // Feature flags are switched per name by POST; the IoT flag is turned off first to prove
        // it gates the API.
        await Ok(ana.PostAsJsonAsync("/MyCheckList/api/advanced/flags/ChecklistV21.IoT", new { enabled = false }));
        // With the flag off the IoT routes answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await ana.GetAsync("/MyCheckList/api/iot/overview")).StatusCode);
        // The flag is turned back on, which the rest of this fact relies on.
        await Ok(ana.PostAsJsonAsync("/MyCheckList/api/advanced/flags/ChecklistV21.IoT", new { enabled = true }));
        var device = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/iot/devices", new { name = "Câmara fria 1", locationName = "Depósito" }))).GetProperty("id").GetInt64();
        // The connection settings are a JSON string with the protocol given separately; the
        // reply's ok flag confirms they were accepted.
        Assert.True((await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/iot/devices/{device}/connection", new { protocol = "mqtt", configurationJson = "{\"topic\":\"camara/1\"}" }))).GetProperty("ok").GetBoolean());
        var metric = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/iot/devices/{device}/metrics", new { metricKey = "temp", name = "Temperatura", unit = "°C" }))).GetProperty("id").GetInt64();
        // A threshold rule on the device's metric, with its operator and limit in JSON text.
        var rule = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/iot/rules", new { name = "Câmara acima de 5 °C", deviceId = device, metricId = metric, ruleType = "threshold", configurationJson = "{\"operator\":\">\",\"value\":5}", severity = "critical" }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/iot/rules/{rule}/actions", new { actionType = "notify", channel = "whatsapp" }));
        // An action type outside the accepted set is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PostAsJsonAsync($"/MyCheckList/api/iot/rules/{rule}/actions", new { actionType = "explode" })).StatusCode);

        var rules = await Ok(ana.GetAsync("/MyCheckList/api/iot/rules"));
        // The rule list joins each rule to its metric, so the rule shows the metric's name.
        Assert.Contains(rules.EnumerateArray(), r => r.GetProperty("id").GetInt64() == rule && r.GetProperty("metric_name").GetString() == "Temperatura");
        var test = await Ok(ana.GetAsync($"/MyCheckList/api/iot/devices/{device}/test"));
        // The connection counts as configured, yet no reading has been received, since none is
        // sent in this fact.
        Assert.True(test.GetProperty("protocolConfigured").GetBoolean()); Assert.False(test.GetProperty("hasRealReading").GetBoolean());
    }

    [Fact]
    public async Task Settings_flags_and_the_demo_seeded_for_the_teste_company()
    {
        var ana = Browser("ana");
        // Switching this flag off hides the copilot conversation routes below.
        await Ok(ana.PostAsJsonAsync("/MyCheckList/api/advanced/flags/ChecklistV7.CopilotHistory", new { enabled = false }));
        // The flag list reports the name with enabled false.
        Assert.Contains((await Ok(ana.GetAsync("/MyCheckList/api/advanced/flags"))).EnumerateArray(), f => f.GetProperty("name").GetString() == "ChecklistV7.CopilotHistory" && !f.GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await ana.GetAsync("/MyCheckList/api/copilot/conversations")).StatusCode);
        // Settings are posted as a multipart form, here with only the friendly name field.
        var settings = new MultipartFormDataContent { { new StringContent("Inspeções Centro"), "friendlyName" } };
        await Ok(ana.PostAsync("/MyCheckList/api/application-settings", settings));
        // The new friendly name is written to the amigavel column of the seeded application row.
        Assert.Equal("Inspeções Centro", Scalar("Aplicativos.db", "SELECT amigavel FROM aplicativos WHERE empresa='acme' AND modulo='Inspecoes'"));

        // The global administrator's browser, in the teste tenant, where the demo data lives.
        var admin = Browser("master", admin: true, tenant: "teste");
        var page = await admin.GetAsync("/MyCheckList?modulo=Inspecoes");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The module page embeds the overview API path it loads data from.
        Assert.Contains("/MyCheckList/api/overview", await page.Content.ReadAsStringAsync());
        // Same administrator, switched to the demo module, whose seeded checklists the overview
        // reports.
        var demo = await Ok(Browser("master", admin: true, tenant: "teste", module: "MyCheckDemoOperacional").GetAsync("/MyCheckList/api/overview"));
        var names = demo.GetProperty("checklists").EnumerateArray().Select(c => c.GetProperty("name").GetString()).ToList();
        Assert.Contains("Operação Diária — Supermercado", names); Assert.Contains("Produção e Qualidade — Fábrica de Pães", names);
        Assert.True(demo.GetProperty("metrics").GetProperty("executions").GetInt32() > 0);
        // Counts completed executions of the demo module straight from the database, to compare
        // with the insight text.
        var completed = Scalar("MyCheckList.db", "SELECT COUNT(*) FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.tenant='teste' AND c.module='MyCheckDemoOperacional' AND e.status='completed'");
        // The first admin insight's title carries that exact count.
        Assert.Equal($"{completed} execução(ões) concluída(s)", demo.GetProperty("adminInsights")[0].GetProperty("title").GetString());
    }

    [Fact]
    public async Task Checklist_is_run_over_WhatsApp_messages()
    {
        // The checklist is made by the administrator in module "Whats", the module the reflective
        // calls below pass.
        var admin = Browser("master", admin: true, module: "Whats");
        // The single question breaches its rule for any answer other than "Sim".
        var id = await Published(admin, "Fechamento do caixa", Question("Gaveta trancada?", "yesno", "equals", "Sim"));
        // The WhatsApp bot hands each message of an application's conversation to this service.
        var process = typeof(MyCheckListModuleController).Assembly.GetType("TelleNo.Architecture.Web.Controllers.MyCheckListWhatsService")
            .GetMethod("Process", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic, new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) });
        // Each call passes the database path, tenant, module, the chatting user and the message
        // text, and returns the bot's reply.
        string Whats(string message) => (string)process.Invoke(null, new object[] { Path.Combine(AppFactory.DataDir, "MyCheckList.db"), Tenant, "Whats", "joao", message });
        // "menu" lists the module's checklists by name.
        Assert.Contains("Fechamento do caixa", Whats("menu"));
        // Choosing 1 starts the only checklist and asks its question.
        Assert.Contains("Gaveta trancada?", Whats("1"));
        // "Não" fails the equals "Sim" rule; with one question the run completes on this reply.
        var done = Whats("Não");
        Assert.Equal("completed", Scalar("MyCheckList.db", $"SELECT status FROM mc_executions WHERE checklist_id={id} AND executor='joao'"));
        // The single answer of that run is flagged as a non-conformity; the expected value is a
        // 64-bit integer as the scalar returns it.
        Assert.Equal(1L, Scalar("MyCheckList.db", $"SELECT is_nonconformity FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id WHERE e.checklist_id={id}"));
        Assert.False(string.IsNullOrWhiteSpace(done));
        // "fim" after the summary ends there; a number past the single checklist is refused; an answer after "continuar" is kept.
        Assert.DoesNotContain("Gaveta trancada?", Whats("fim"));
        // Choosing 2 with one checklist is refused with the valid range.
        Assert.Contains("de 1 até 1", Whats("2"));
        // Choosing 1 again opens a new run of the checklist.
        Assert.Contains("Gaveta trancada?", Whats("1"));
        // Leaving to the menu with that run still open.
        Whats("menu");
        // "continuar" resumes the open run at its unanswered question.
        Assert.Contains("Gaveta trancada?", Whats("continuar"));
        // The reply to the resumed question completes the run.
        Assert.Contains("concluído", Whats("1"));
        // Two runs for the user: the first one and the resumed one, which shows resuming did not
        // open a third.
        Assert.Equal(2L, Scalar("MyCheckList.db", $"SELECT COUNT(*) FROM mc_executions WHERE checklist_id={id} AND executor='joao'"));
    }

    [Fact]
    public async Task Published_versions_are_immutable_and_a_revision_supersedes_them()
    {
        var ana = Browser("ana");
        var v1 = await Published(ana, "Limpeza", Question("Piso limpo?"));
        // Saving over a published version with the same content is refused.
        var edit = await ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { id = v1, name = "Limpeza", questions = new[] { Question("Piso limpo?") } });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
        // Revise opens a draft as a new checklist id.
        var v2 = (await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{v1}/revise", null))).GetProperty("checklistId").GetInt64();
        // Revising again while that draft is open returns the same draft rather than a second one.
        Assert.Equal(v2, (await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{v1}/revise", null))).GetProperty("checklistId").GetInt64());
        await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{v2}/publish", null));
        // Publishing the draft marks the earlier version superseded.
        Assert.Equal("superseded", (await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{v1}"))).GetProperty("checklist").GetProperty("status").GetString());
        Assert.Equal(2, (await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{v2}"))).GetProperty("checklist").GetProperty("version").GetInt32());
        // Even the latest published version cannot be deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.DeleteAsync($"/MyCheckList/api/checklists/{v2}")).StatusCode);
        var logical = (await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{v2}"))).GetProperty("checklist").GetProperty("logical_id").GetString();
        // Both versions share a logical id, which the graph uses as the source of its edges.
        Assert.Contains((await Ok(ana.GetAsync("/MyCheckList/api/v22/graph"))).GetProperty("edges").EnumerateArray(), e => e.GetProperty("source_id").GetString() == logical);
    }

    [Fact]
    public async Task Question_definitions_and_answers_are_validated()
    {
        var ana = Browser("ana");
        // The first question is valid; the second is a choice with a single option and the third a
        // between rule with only one value.
        var bad = await ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "Inválido", questions = new object[] { Question("Ok?"), new { label = "Setor", type = "single_choice", options = new[] { "A" } }, Question("Peso", "number", "between", "1") } });
        // The message is read before the status assertion, so a missing message property fails
        // with its own error.
        var message = JsonDocument.Parse(await bad.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // Errors name each question by its position, counted from 1, and are joined into one
        // message.
        Assert.Contains("Pergunta 2: adicione pelo menos duas opções", message); Assert.Contains("Pergunta 3: informe os valores De e Até.", message);

        var id = await Published(ana, "Pesagem", Question("Peso (kg)", "number"));
        var execution = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id }))).GetProperty("executionId").GetInt64();
        // Starting again while an execution is open resumes it instead of opening another.
        Assert.True((await Ok(ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id }))).GetProperty("resumed").GetBoolean());
        var question = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers")[0].GetProperty("id").GetInt64();
        // A non-numeric value for a number question is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PutAsJsonAsync($"/MyCheckList/api/executions/{execution}/answers/{question}", new { value = "muito" })).StatusCode);
        // A comma decimal is accepted; expectedVersion 0 matches the answer's first save.
        await Ok(ana.PutAsJsonAsync($"/MyCheckList/api/executions/{execution}/answers/{question}", new { value = "12,5", expectedVersion = 0 }));
        // Reusing version 0 after the save moved the answer on is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await ana.PutAsJsonAsync($"/MyCheckList/api/executions/{execution}/answers/{question}", new { value = "13", expectedVersion = 0 })).StatusCode);
        // An unknown cancel reason code is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/cancel", new { reasonCode = "preguiça" })).StatusCode);
        // An operational cancellation still counts towards indicators.
        Assert.False((await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/cancel", new { reasonCode = "operational" }))).GetProperty("ignoreIndicators").GetBoolean());
    }

    [Fact]
    public async Task Access_follows_the_application_authorisation_and_roles()
    {
        // A login with no authorisation row for the module is sent to the access-denied page.
        Refused(await Browser("intruso").GetAsync("/MyCheckList/api/overview"));
        Exec("Usuarios_Projetos.db", "INSERT OR IGNORE INTO autorizados(projeto,usuario,empresa) VALUES('Inspecoes','bia','acme')");
        // An authorised non-creator may read but not create.
        var bia = Browser("bia", creator: false);
        Assert.Equal(HttpStatusCode.OK, (await bia.GetAsync("/MyCheckList/api/overview")).StatusCode);
        // Creating is refused before the body is checked; the payload here has no questions.
        Refused(await bia.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "X" }));

        var admin = Browser("master", admin: true);
        var id = await Published(admin, "Só para a Ana", Question("Ok?"));
        // Restricts the checklist to the creator login alone.
        await Ok(admin.PutAsJsonAsync($"/MyCheckList/api/checklists/{id}/access", new { accessMode = "restricted", assignedUsers = "ana" }));
        // To a user outside the list the checklist is hidden as not found, not refused.
        Assert.Equal(HttpStatusCode.NotFound, (await bia.GetAsync($"/MyCheckList/api/checklists/{id}")).StatusCode);
        // Such a user is refused when trying to start it.
        Refused(await bia.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id }));
        // The administrator, outside the list too, is told the checklist can only be followed, not
        // run.
        Assert.Contains("apenas acompanhada", await (await admin.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id })).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await Browser("ana").GetAsync($"/MyCheckList/api/checklists/{id}")).StatusCode);
        var revision = (await Ok(admin.PostAsync($"/MyCheckList/api/checklists/{id}/revise", null))).GetProperty("checklistId").GetInt64();
        // The revision keeps the restriction, so it stays hidden from the same user.
        Assert.Equal(HttpStatusCode.NotFound, (await bia.GetAsync($"/MyCheckList/api/checklists/{revision}")).StatusCode);

        // A demand-mode checklist, which a manager releases to a user.
        var demand = (await Ok(admin.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "Sob demanda", executionMode = "demand", questions = new[] { Question("Ok?") } }))).GetProperty("id").GetInt64();
        await Ok(admin.PostAsync($"/MyCheckList/api/checklists/{demand}/publish", null));
        // A non-creator cannot release it, even to themselves.
        Refused(await bia.PostAsJsonAsync($"/MyCheckList/api/checklists/{demand}/release", new { assignedUser = "bia" }));
        await Ok(admin.PostAsJsonAsync($"/MyCheckList/api/checklists/{demand}/release", new { assignedUser = "bia" }));
    }

    [Fact]
    public async Task Ai_questions_go_to_the_configured_ai_and_say_when_there_is_none()
    {
        // No key set: the call goes to the configured provider (OpenAI, a public host fixed in the
        // code, not reached from here) and the answer is flagged as an error.
        using var chamadas = new OutgoingHosts();
        // The prompt is in Portuguese, like the rest of the module's data.
        var answer = await Ok(Browser("ana").PostAsJsonAsync("/MyCheckList/api/ai", new { prompt = "Resuma as não conformidades." }));
        // The reply flags the failure through its "erro" property.
        Assert.True(answer.GetProperty("erro").GetBoolean());
        // The recorded hosts prove the request was aimed at the provider's API host.
        Assert.Contains("api.openai.com", chamadas.Hosts);
    }
}
