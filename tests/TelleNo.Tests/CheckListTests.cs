using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TelleNo.Architecture.Web.Controllers;
using Xunit;

namespace TelleNo.Tests;

/// <summary>
/// The MyCheckList module through HTTP, as a creator ("ana", authorised for the application in
/// autorizados) and as the global administrator.
/// </summary>
[Collection("app")]
public class CheckListTests
{
    const string Tenant = "acme", Module = "Inspecoes";
    readonly AppFactory factory;

    public CheckListTests(AppFactory factory)
    {
        this.factory = factory;
        // The program reads its template library from its working folder, as deployed.
        var root = factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        CopyFolder(Path.Combine(root, "Templates", "MyCheckList"), Path.Combine(AppFactory.WorkDir, "Templates", "MyCheckList"));
        Sql("Usuarios_Projetos.db", "INSERT OR IGNORE INTO autorizados(projeto,usuario,empresa) VALUES('Inspecoes','ana','acme')");
        if (Convert.ToInt32(Sql("Aplicativos.db", "SELECT COUNT(*) FROM aplicativos WHERE empresa='acme'")) == 0)
            Sql("Aplicativos.db", "INSERT INTO aplicativos(empresa,modulo,tipomodulo,amigavel) VALUES('acme','Inspecoes','MyCheckList','Inspeções da loja')");
    }

    static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }

    static object Sql(string db, string sql)
    {
        using var c = new SqliteConnection("Data Source=" + Path.Combine(AppFactory.DataDir, db));
        c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// A browser whose context holds what the log-in stores (company, login, module and the flags
    /// the module reads), in the program's own context store.
    /// </summary>
    HttpClient Browser(string login, bool admin = false, bool creator = true)
    {
        var ctx = Guid.NewGuid().ToString("N"); var secret = Guid.NewGuid().ToString("N");
        var accessor = factory.Services.GetRequiredService<IHttpContextAccessor>();
        var http = new DefaultHttpContext(); http.Request.Headers.Cookie = ".MyBI.ContextBrowser=" + secret; http.Items["ctx"] = ctx;
        accessor.HttpContext = http;
        foreach (var (k, v) in new[] { ("lempresa", Tenant), ("login", login), ("modulo", Module), ("adm", admin ? "sim" : "nao"), ("criador", creator ? "sim" : "nao") })
            ContextManager.SetValue(k, v);
        accessor.HttpContext = null;
        var client = factory.CreateClient(new() { AllowAutoRedirect = false, HandleCookies = false });
        client.DefaultRequestHeaders.Add("Cookie", ".MyBI.ContextBrowser=" + secret);
        client.DefaultRequestHeaders.Add("X-Ctx", ctx);
        return client;
    }

    static async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    static object Question(string label, string type = "yesno", string rule = "", string expected = "", bool required = true) =>
        new { label, type, required, ruleOperator = rule, expectedValue = expected };

    async Task<long> Published(HttpClient ana, string name, params object[] questions)
    {
        var id = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name, questions }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsync($"/MyCheckList/api/checklists/{id}/publish", null));
        return id;
    }

    [Fact]
    public async Task Checklist_is_created_from_scratch_and_from_a_template_edited_listed_and_deleted()
    {
        var ana = Browser("ana");
        var id = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { name = "Abertura da loja", questions = new[] { Question("Portas abertas?") } }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsJsonAsync("/MyCheckList/api/checklists", new { id, name = "Abertura da loja", questions = new[] { Question("Portas abertas?"), Question("Temperatura da câmara", "number", "lte", "5") } }));
        var saved = await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{id}"));
        Assert.Equal(new[] { "Portas abertas?", "Temperatura da câmara" }, saved.GetProperty("questions").EnumerateArray().Select(q => q.GetProperty("label").GetString()));

        var templates = await Ok(ana.GetAsync("/MyCheckList/api/creation/templates"));
        Assert.True(templates.GetArrayLength() > 0);
        var clone = (await Ok(ana.PostAsync($"/MyCheckList/api/creation/templates/{templates[0].GetProperty("id").GetInt64()}/clone", null))).GetProperty("id").GetInt64();
        Assert.True((await Ok(ana.GetAsync($"/MyCheckList/api/checklists/{clone}"))).GetProperty("questions").GetArrayLength() > 0);

        var listed = (await Ok(ana.GetAsync("/MyCheckList/api/overview"))).GetProperty("checklists").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()).ToList();
        Assert.Contains(id, listed); Assert.Contains(clone, listed);
        await Ok(ana.DeleteAsync($"/MyCheckList/api/checklists/{id}"));
        Assert.DoesNotContain(id, (await Ok(ana.GetAsync("/MyCheckList/api/overview"))).GetProperty("checklists").EnumerateArray().Select(c => c.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task Checklist_is_run_with_answers_and_evidence_completed_and_reported()
    {
        var ana = Browser("ana");
        var id = await Published(ana, "Recebimento", Question("Temperatura (°C)", "number", "lte", "5"), Question("Foto da carga", "photo"));
        var start = await Ok(ana.PostAsJsonAsync("/MyCheckList/api/executions", new { checklistId = id }));
        var execution = start.GetProperty("executionId").GetInt64();
        var questions = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers").EnumerateArray().Select(q => q.GetProperty("id").GetInt64()).ToArray();

        var photo = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }) { Headers = { ContentType = new("image/jpeg") } }, "file", "carga.jpg" } };
        var evidence = (await Ok(ana.PostAsync($"/MyCheckList/api/executions/{execution}/evidence?questionId={questions[1]}", photo))).GetProperty("evidenceId").GetInt64();
        await Ok(ana.PutAsJsonAsync($"/MyCheckList/api/executions/{execution}/answers/{questions[0]}", new { value = "7" }));
        var done = await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/complete", new { answers = new object[] { new { questionId = questions[0], value = "7" }, new { questionId = questions[1], value = "", evidenceId = evidence } } }));
        Assert.Equal(50.0, done.GetProperty("score").GetDouble());
        Assert.Equal("Temperatura (°C)", done.GetProperty("nonConformities")[0].GetProperty("label").GetString());

        Assert.Equal(HttpStatusCode.OK, (await ana.GetAsync($"/MyCheckList/api/evidence/{evidence}")).StatusCode);
        var html = await (await ana.GetAsync($"/MyCheckList/api/reports/executions/{execution}/html")).Content.ReadAsStringAsync();
        Assert.Contains("Recebimento", html); Assert.Contains("data:image/jpeg;base64,", html);
        var pdf = await ana.GetAsync($"/MyCheckList/api/reports/executions/{execution}/pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync(), 0, 4));
    }

    [Fact]
    public async Task Workflow_moves_from_its_checklist_step_to_approval_and_completes()
    {
        var ana = Browser("ana");
        var checklist = await Published(ana, "Vistoria", Question("Extintor carregado?"));
        var workflow = (await Ok(ana.PostAsJsonAsync("/MyCheckList/api/workflows", new
        {
            name = "Vistoria com aprovação",
            steps = new object[] { new { stepKey = "vistoria", name = "Vistoria", stepType = "Checklist", checklistId = checklist }, new { stepKey = "aprovacao", name = "Aprovação", stepType = "Approval" } },
            transitions = new[] { new { fromStepKey = "vistoria", toStepKey = "aprovacao", @event = "complete" } }
        }))).GetProperty("id").GetInt64();
        await Ok(ana.PostAsync($"/MyCheckList/api/workflows/{workflow}/publish", null));
        var instance = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/{workflow}/start", new { }))).GetProperty("instanceId").GetInt64();

        async Task<JsonElement> OpenStep() => (await Ok(ana.GetAsync($"/MyCheckList/api/workflows/instances/{instance}"))).GetProperty("steps").EnumerateArray().Last();
        var step = (await OpenStep()).GetProperty("id").GetInt64();
        var execution = (await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{step}/act", new { action = "start" }))).GetProperty("executionId").GetInt64();
        var question = (await Ok(ana.GetAsync($"/MyCheckList/api/executions/{execution}"))).GetProperty("answers")[0].GetProperty("id").GetInt64();
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/executions/{execution}/complete", new { answers = new[] { new { questionId = question, value = "Sim" } } }));

        var approval = await OpenStep();
        Assert.Equal("Aprovação", approval.GetProperty("step_name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{approval.GetProperty("id").GetInt64()}/act", new { action = "start" })).StatusCode);
        await Ok(ana.PostAsJsonAsync($"/MyCheckList/api/workflows/instances/{instance}/steps/{approval.GetProperty("id").GetInt64()}/act", new { action = "approve" }));
        Assert.Equal("completed", (await Ok(ana.GetAsync($"/MyCheckList/api/workflows/instances/{instance}"))).GetProperty("instance").GetProperty("status").GetString());
    }
}
