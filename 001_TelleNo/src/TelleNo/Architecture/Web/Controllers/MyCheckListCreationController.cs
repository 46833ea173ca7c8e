/*
 * Serves the checklist-creation API: it lists and reads published templates from a SQLite store,
 * clones a template into a new draft checklist with its questions, and asks the OpenAI Responses
 * and transcription endpoints for draft checklists and audio transcripts. Every database action
 * opens its connection through Open, which first ensures the schema and runs the template seeder,
 * then goes through the small Exec, Insert, Scalar, Row and Rows helpers that bind named
 * parameters. AI output is parsed with JsonDocument and passed through NormalizeDraft, which caps
 * counts, coerces question types through NormalizeType and drops unlabeled questions before
 * anything is returned. Tenant, user and module values are read from the context first and fall
 * back to the session or request.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Request body for the draft endpoint; Operation must be at least 15 characters after trimming,
/// while Adjustment is appended to the prompt as given.
/// </summary>
public sealed class DraftGenerationInput { public string Operation { get; set; } = ""; public string Adjustment { get; set; } = ""; }

[Route("MyCheckList/api/creation")]
public sealed class MyCheckListCreationController : MyCheckListModuleController
{
    /// <summary>
    /// Each identity value takes the first non-null source in order, so an empty string results
    /// only when every source is null, and that empty tenant can still reach the inserts.
    /// </summary>
    private string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
    private string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
    /// <summary>
    /// When the query has no "modulo" parameter, ToString on the missing value yields an empty
    /// string rather than null.
    /// </summary>
    private string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
    private bool IsAdmin => MyCheckCanManageApplication;
    /// <summary>
    /// Opens a fresh connection on each call and the caller owns it, which is why every action
    /// disposes it with using; the schema is ensured before seeding so the seeder finds its tables.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection("Data Source=" + fmychecklistpath());
        c.Open(); MyCheckListAdvancedSchema.Ensure(c);
        MyCheckGlobalTemplateSeeder.EnsureOnce(c, mpathr()); return c;
    }
    [HttpGet("templates/categories")]
    public IActionResult TemplateCategories()
    {
        using var c = Open();
        // The inner JOIN leaves out active categories that have no published system template, and
        // the count covers only those templates.
        return Json(Rows(c, "SELECT c.category_key,c.name,c.sort_order,COUNT(t.id) template_count FROM mc_template_categories c JOIN mc_templates t ON t.category_key=c.category_key AND t.status='published' AND t.is_system=1 WHERE c.status='active' GROUP BY c.category_key,c.name,c.sort_order ORDER BY c.sort_order,c.name"));
    }
    [HttpGet("templates")]
    public IActionResult Templates(string category = null, string search = null)
    {
        using var c = Open();
        // The base filter is always present so each optional clause can start with AND; only fixed
        // clause text goes into the SQL, while user values travel as parameters.
        var w = new StringBuilder("WHERE t.status='published' AND t.locale='pt-BR'");
        var p = new List<(string, object)>();
        if (!string.IsNullOrWhiteSpace(category)) { w.Append(" AND t.category=@category"); p.Add(("@category", category.Trim())); }
        // One parameter serves all four LIKE terms and is wrapped for a substring match, so a
        // search of " forno " becomes "%forno%".
        if (!string.IsNullOrWhiteSpace(search)) { w.Append(" AND (t.name LIKE @search OR t.description LIKE @search OR t.tags LIKE @search OR t.category LIKE @search)"); p.Add(("@search", "%" + search.Trim() + "%")); }
        // Joining on the current version yields one row per template, carrying its live
        // content_json.
        return Json(Rows(c, $"SELECT t.id,t.template_key,t.category_key,t.category,t.tags,t.name,t.description,t.current_version,t.is_system,v.content_json\nFROM mc_templates t JOIN mc_template_versions v ON v.template_id=t.id AND v.version=t.current_version {w} ORDER BY t.category,t.name", p.ToArray()));
    }
    [HttpGet("templates/{id:long}")]
    public IActionResult TemplateDetails(long id)
    {
        using var c = Open();
        // Unlike the list query, the detail query also requires is_system=1, so a published
        // non-system template returns 404 here.
        var r = Row(c, "SELECT t.id,t.template_key,t.category_key,t.category,t.tags,t.name,t.description,t.current_version,t.is_system,v.content_json FROM mc_templates t JOIN mc_template_versions v ON v.template_id=t.id AND v.version=t.current_version WHERE t.id=@id AND t.status='published' AND t.is_system=1", ("@id", id));
        return r == null ? NotFound() : Json(r);
    }
    [HttpGet("templates/diagnostics")]
    public IActionResult TemplateDiagnostics()
    {
        // The admin check runs before Open, so a refused caller causes no schema or seeding work.
        if (!IsAdmin) return Forbid();
        using var c = Open(); return Json(MyCheckGlobalTemplateSeeder.Statistics(c));
    }
    [HttpPost("templates/{id:long}/clone")]
    public IActionResult CloneTemplate(long id)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        // Cloning requires only a published template; is_system is not checked here.
        var template = Row(c, "SELECT t.name,t.description,v.content_json FROM mc_templates t JOIN mc_template_versions v ON v.template_id=t.id AND v.version=t.current_version WHERE t.id=@id AND t.status='published'", ("@id", id));
        if (template == null) return NotFound();
        // A null content_json is parsed as "{}", which produces a checklist with no questions.
        using var doc = JsonDocument.Parse(Convert.ToString(template["content_json"]) ?? "{}");
        // The checklist and its questions are committed together; an exception before Commit
        // disposes the transaction without committing it.
        using var tx = c.BeginTransaction();
        // The new checklist starts as draft version 1 with AI and reports off, and gets a fresh
        // logical_id in GUID "N" format, which is 32 hex digits without hyphens.
        var newId = Insert(c, @"INSERT INTO mc_checklists(tenant,module,name,description,status,version,ai_enabled,report_enabled,report_prompt,created_by,created_at,updated_at,logical_id)
VALUES(@tenant,@module,@name,@description,'draft',1,0,0,'',@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,@logical)", ("@tenant", Empresa), ("@module", Modulo), ("@name", template["name"]), ("@description", template["description"]), ("@user", Usuario), ("@logical", Guid.NewGuid().ToString("N")));
        // The counter advances only when a question is inserted, so labels "A", "", "B" get sort
        // orders 0 and 1 with no gap.
        var order = 0;
        // Each question gets a new random field key and a normalized type; options are copied as
        // raw JSON or default to "[]", and the AI columns get fixed defaults such as confidence
        // 0.8, human confirmation on and camera-only capture.
        if (doc.RootElement.TryGetProperty("questions", out var questions) && questions.ValueKind == JsonValueKind.Array)
            foreach (var q in questions.EnumerateArray()) { var label = Text(q, "label"); if (string.IsNullOrWhiteSpace(label)) continue; var type = NormalizeType(Text(q, "type")); Exec(c, "INSERT INTO mc_questions(checklist_id,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images)\nVALUES(@checklist,@key,@label,@type,@required,0,@expected,'',@operator,'{}',@sort,@options,'','','',0.8,1,'CameraOnly','')", ("@checklist", newId), ("@key", "field_" + Guid.NewGuid().ToString("N")), ("@label", label), ("@type", type), ("@required", Bool(q, "required") ? 1 : 0), ("@expected", Text(q, "expectedValue")), ("@operator", Text(q, "ruleOperator")), ("@sort", order++), ("@options", q.TryGetProperty("options", out var o) ? o.GetRawText() : "[]")); }
        // The returned id comes from last_insert_rowid on this same connection.
        tx.Commit(); return Json(new { ok = true, id = newId });
    }
    [HttpPost("ai/draft")]
    public async Task<IActionResult> GenerateDraft([FromBody] DraftGenerationInput input)
    {
        if (!IsAdmin) return Forbid();
        var op = (input.Operation ?? "").Trim();
        if (op.Length < 15) return BadRequest(new { message = "Conte um pouco mais sobre a operação para gerar uma sugestão útil." });
        // The key is looked up for the current tenant and user, and a blank result stops the
        // request before any HTTP call.
        var key = fgptkey(Empresa, Usuario);
        if (string.IsNullOrWhiteSpace(key)) return BadRequest(new { message = "A IA não está configurada para este usuário. Você ainda pode começar do zero ou usar um modelo." });
        // The prompt asks for JSON only and states the 3-checklist and 20-question caps, which
        // NormalizeDraft enforces again on the reply; a null Adjustment concatenates as an empty
        // string.
        var prompt = "Crie sugestões de checklist para a operação descrita abaixo. Responda SOMENTE JSON válido, sem markdown, no formato:\n{\"checklists\":[{\"name\":\"\",\"description\":\"\",\"questions\":[{\"label\":\"\",\"type\":\"yesno|short_text|long_text|number|date|time|datetime|photo|photo_video|video|audio|file|single_choice|multi_choice\",\"required\":true,\"ruleOperator\":\"equals|not_equals|min|max|presence|\",\"expectedValue\":\"\",\"options\":[]}],\"scheduleSuggestion\":\"\",\"responsibilityConcepts\":[],\"iotOpportunities\":[]}]}.\nNão invente usuários, grupos ou IDs. Gere no máximo 3 checklists e 20 perguntas por checklist. Operação: " + op + ". Ajuste adicional: " + input.Adjustment;
        try
        {
            // A timeout raises an exception, which the catch below turns into a 503 with the same
            // keep-your-text message.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            var request = JsonSerializer.Serialize(new { model = "gpt-4.1-mini", input = prompt, max_output_tokens = 3000 });
            using var response = await client.PostAsync("https://api.openai.com/v1/responses", new StringContent(request, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode) return StatusCode(503, new { message = "A IA demorou ou não respondeu. Seu texto foi preservado; tente novamente." });
            using var aiDoc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // A top-level output_text is used when present; otherwise FindOutputText returns the
            // first string property named "text" found at any depth.
            var content = aiDoc.RootElement.TryGetProperty("output_text", out var text) ? text.GetString() : FindOutputText(aiDoc.RootElement);
            // Markdown code fences that the model may put around the JSON are removed before
            // parsing, and a parse failure falls into the catch.
            using var parsed = JsonDocument.Parse((content ?? "{}").Replace("```json", "").Replace("```", "").Trim());
            // NormalizeDraft throws when no checklist survives, which also ends in the 503
            // response.
            return Json(NormalizeDraft(parsed.RootElement));
        }
        catch { return StatusCode(503, new { message = "Não foi possível gerar a sugestão agora. Seu texto foi preservado; tente novamente." }); }
    }
    [HttpPost("ai/transcribe")]
    [RequestSizeLimit(26_214_400)]
    public async Task<IActionResult> Transcribe(IFormFile file)
    {
        if (!IsAdmin) return Forbid();
        if (file is null || file.Length == 0 || file.Length > 26_214_400) return BadRequest(new { message = "Envie um áudio de até 25 MB." });
        // Content-type parameters are dropped before matching, so "audio/webm;codecs=opus" becomes
        // "audio/webm".
        var mediaType = (file.ContentType ?? "").Split(';', 2)[0].Trim().ToLowerInvariant();
        var allowed = new[] { "audio/webm", "video/webm", "audio/mpeg", "audio/mp4", "video/mp4", "audio/wav", "audio/x-wav", "audio/ogg", "application/ogg" };
        if (!allowed.Contains(mediaType, StringComparer.OrdinalIgnoreCase)) return BadRequest(new { message = "Formato de áudio não suportado. Use WebM/Opus, MP3, MP4, WAV ou OGG." });
        var key = fgptkey(Empresa, Usuario);
        if (string.IsNullOrWhiteSpace(key)) return BadRequest(new { message = "A transcrição por IA não está configurada." });
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var form = new MultipartFormDataContent();
            await using var stream = file.OpenReadStream();
            using var audio = new StreamContent(stream);
            audio.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
            // Path.GetFileName removes any directory part from the client-supplied name.
            var safeName = Path.GetFileName(file.FileName);
            // An extension is added only when the name has none; webm and ogg types get their own
            // extension, and every other allowed type, including mpeg and wav, gets ".mp4".
            if (string.IsNullOrWhiteSpace(Path.GetExtension(safeName))) safeName += mediaType.Contains("webm") ? ".webm" : mediaType.Contains("ogg") ? ".ogg" : ".mp4";
            // The transcription language is fixed to Portuguese.
            form.Add(audio, "file", safeName); form.Add(new StringContent("gpt-4o-mini-transcribe"), "model"); form.Add(new StringContent("pt"), "language");
            using var response = await client.PostAsync("https://api.openai.com/v1/audio/transcriptions", form);
            // The log entry records the trace id, HTTP status, MIME type and file name, but not
            // the audio.
            if (!response.IsSuccessStatusCode) { grava_log("Falha na transcrição MyCheck", $"request={HttpContext.TraceIdentifier}; HTTP {(int)response.StatusCode}; MIME={mediaType}; arquivo={safeName}", "", 0); return StatusCode(503, new { message = "Não consegui processar esta gravação. Tente gravar novamente." }); }
            // GetProperty throws when "text" is missing, and the catch below logs that as a
            // failure.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); return Json(new { text = document.RootElement.GetProperty("text").GetString() ?? "" });
        }
        catch (Exception ex) { grava_log("Erro na transcrição MyCheck", $"request={HttpContext.TraceIdentifier}; MIME={mediaType}; {ex}", "", 0); return StatusCode(503, new { message = "Não consegui processar esta gravação. Tente gravar novamente." }); }
    }
    /// <summary>
    /// Keeps at most the first 3 checklists and the first 20 questions of each; unlabeled questions
    /// still count toward the 20 before being dropped, and a checklist left with no questions is
    /// skipped. Options are trimmed, blanks removed, duplicates removed case-insensitively and
    /// capped at 20.
    /// </summary>
    private object NormalizeDraft(JsonElement root)
    {
        var checklists = new List<object>();
        if (root.TryGetProperty("checklists", out var lists) && lists.ValueKind == JsonValueKind.Array)
            foreach (var item in lists.EnumerateArray().Take(3))
            {
                var questions = new List<object>();
                if (item.TryGetProperty("questions", out var values) && values.ValueKind == JsonValueKind.Array)
                    foreach (var question in values.EnumerateArray().Take(20))
                    {
                        var type = NormalizeType(Text(question, "type"));
                        var options = question.TryGetProperty("options", out var optValues) && optValues.ValueKind == JsonValueKind.Array ? optValues.EnumerateArray().Select(x => x.GetString()?.Trim() ?? "").Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray() : Array.Empty<string>();
                        // For example, choice options ["Sim","sim"] collapse to one entry, so the
                        // default pair replaces them.
                        if ((type == "single_choice" || type == "multi_choice") && options.Length < 2) options = new[] { "Conforme", "Não conforme" };
                        if (!string.IsNullOrWhiteSpace(Text(question, "label"))) questions.Add(new { fieldKey = "field_" + Guid.NewGuid().ToString("N"), label = Text(question, "label"), type, required = Bool(question, "required"), ruleOperator = Text(question, "ruleOperator"), expectedValue = Text(question, "expectedValue"), options });
                    }
                if (questions.Count > 0) checklists.Add(new { name = Text(item, "name"), description = Text(item, "description"), questions, scheduleSuggestion = Text(item, "scheduleSuggestion"), responsibilityConcepts = Strings(item, "responsibilityConcepts"), iotOpportunities = Strings(item, "iotOpportunities") });
            }
        if (checklists.Count == 0) throw new InvalidDataException("Resposta de IA sem checklist válido.");
        return new { checklists };
    }
    /// <summary>
    /// Matching is case-insensitive; besides the types named in the prompt, it also accepts
    /// location, signature, rating, qr and info.
    /// </summary>
    private static readonly HashSet<string> AllowedQuestionTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "short_text","long_text","yesno","single_choice","multi_choice","number","date","time","datetime","photo","photo_video","video","audio","file","location","signature","rating","qr","info"
    };
    /// <summary>
    /// Reads a JSON array of templates from under mpathr() and upserts each one by template_key,
    /// along with its version 1 content; a missing file leaves the database untouched, items
    /// without a key are skipped, and running it again updates rows instead of duplicating them.
    /// </summary>
    private void SeedTemplates(SqliteConnection c)
    {
        var path = Path.Combine(mpathr(), "Templates", "MyCheckList", "checklist-templates.pt-BR.json");
        if (!System.IO.File.Exists(path)) return;
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var key = Text(item, "key"); if (key.Length == 0) continue;
            Exec(c, @"INSERT INTO mc_templates(template_key,category,tags,locale,status,is_system,name,description,current_version,created_at,updated_at) VALUES(@key,@category,@tags,'pt-BR','published',1,@name,@description,1,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)
ON CONFLICT(template_key) DO UPDATE SET category=excluded.category,tags=excluded.tags,name=excluded.name,description=excluded.description,updated_at=CURRENT_TIMESTAMP", ("@key", key), ("@category", Text(item, "category")), ("@tags", string.Join(',', Strings(item, "tags"))), ("@name", Text(item, "name")), ("@description", Text(item, "description")));
            // The id is read back by key because after an upsert that took the update path,
            // last_insert_rowid would not point at this template.
            var id = Convert.ToInt64(Scalar(c, "SELECT id FROM mc_templates WHERE template_key=@key", ("@key", key)));
            Exec(c, @"INSERT INTO mc_template_versions(template_id,version,content_json,published_at) VALUES(@id,1,@content,CURRENT_TIMESTAMP)
ON CONFLICT(template_id,version) DO UPDATE SET content_json=excluded.content_json,published_at=CURRENT_TIMESTAMP", ("@id", id), ("@content", item.GetRawText()));
        }
    }
    /// <summary>
    /// A known type is returned in lower case, for example "YesNo" becomes "yesno", while an
    /// unknown or empty type becomes "short_text".
    /// </summary>
    private static string NormalizeType(string value) => AllowedQuestionTypes.Contains(value) ? value.ToLowerInvariant() : "short_text";
    /// <summary>
    /// A missing property or a non-string value, such as a number, yields an empty string.
    /// </summary>
    private static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a JSON true counts; the string "true" gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A missing or non-array property yields an empty array, and empty strings are left out.
    /// </summary>
    private static string[] Strings(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray() : Array.Empty<string>();
    /// <summary>
    /// Searches depth-first in document order and returns the first string-valued "text" property,
    /// or null when there is none.
    /// </summary>
    private static string FindOutputText(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                if (property.NameEquals("text") && property.Value.ValueKind == JsonValueKind.String) return property.Value.GetString();
                var nested = FindOutputText(property.Value); if (nested != null) return nested;
            }
        }
        else if (root.ValueKind == JsonValueKind.Array) foreach (var item in root.EnumerateArray()) { var nested = FindOutputText(item); if (nested != null) return nested; }
        return null;
    }
    private static int Exec(SqliteConnection c,string sql,params (string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return cmd.ExecuteNonQuery();}
    /// <summary>
    /// last_insert_rowid is tracked per connection, so it must run on the same connection right
    /// after the insert.
    /// </summary>
    private static long Insert(SqliteConnection c,string sql,params (string,object)[] p){Exec(c,sql,p);return Convert.ToInt64(Scalar(c,"SELECT last_insert_rowid()"));}
    /// <summary>
    /// A null result, such as a query that returns no rows, is turned into 0.
    /// </summary>
    private static object Scalar(SqliteConnection c,string sql,params (string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return cmd.ExecuteScalar()??0;}
    /// <summary>
    /// Returns null when the query yields no rows.
    /// </summary>
    private static Dictionary<string,object> Row(SqliteConnection c,string sql,params (string,object)[] p)=>Rows(c,sql,p).FirstOrDefault();
    /// <summary>
    /// Each row becomes a dictionary keyed by column name, with SQL NULL mapped to null; when two
    /// columns share a name, the later one overwrites the earlier.
    /// </summary>
    private static List<Dictionary<string,object>> Rows(SqliteConnection c,string sql,params (string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);using var r=cmd.ExecuteReader();var o=new List<Dictionary<string,object>>();while(r.Read()){var d=new Dictionary<string,object>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);o.Add(d);}return o;}
    /// <summary>
    /// Null values are bound as DBNull so they reach SQLite as NULL.
    /// </summary>
    private static void Add(SqliteCommand cmd,params (string k,object v)[] p){foreach(var q in p)cmd.Parameters.AddWithValue(q.k,q.v??DBNull.Value);}
}
