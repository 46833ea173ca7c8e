/*
 * Serves a checklist module's advanced API: per-tenant feature flags, reference images attached to
 * draft checklist fields, and image-based analysis of execution evidence. Every action opens its
 * own SQLite connection through Open, which also ensures the schema, and scopes queries by tenant
 * (Empresa) and module (Modulo). Admin-only actions check IsAdmin before touching the database.
 * Reference images are stored as randomly named files under App_Data, and only that file name is
 * kept in the database. AnalyzeVision combines a question's criteria, the evidence image and up to
 * six active references into one request to an external model. It then turns the reply into a
 * suggested verdict that may still need human confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Request body for SetFlag; only Enabled is read.
    /// </summary>
    public sealed class FeatureFlagInput { public bool Enabled { get; set; } }
    /// <summary>
    /// Request body for UpdateReference; ReferenceKind goes through NormalizeKind and SortOrder is
    /// clamped to at least zero.
    /// </summary>
    public sealed class ReferenceMediaInput { public string ReferenceKind { get; set; } public string Caption { get; set; } public int SortOrder { get; set; } }
    /// <summary>
    /// Request body for AnalyzeVision; the question and evidence must both belong to the given
    /// execution.
    /// </summary>
    public sealed class VisionAnalyzeInput { public long ExecutionId { get; set; } public long QuestionId { get; set; } public long EvidenceId { get; set; } }

    /// <summary>
    /// Every action route below is relative to this prefix, which also appears hard-coded in the
    /// content URLs built by References and UploadReference.
    /// </summary>
    [Route("MyCheckList/api/advanced")]
    public sealed class MyCheckListAdvancedController : MyCheckListModuleController
    {
        /// <summary>
        /// The only flag names SetFlag accepts, and the list Flags reports, in this order.
        /// </summary>
        private static readonly string[] FlagNames = { "ChecklistV6.ReferenceImages", "ChecklistV6.ProactiveCopilot", "ChecklistV6.AdminCopilotFilters", "ChecklistV7.CopilotHistory", "ChecklistV7.CopilotExport", "ChecklistV7.LightweightVisualizations", "ChecklistV7.MiniCharts", "ChecklistV7.KpiDrilldown", "ChecklistV8.AdherenceInsights", "ChecklistV8.TeamAdherenceDrilldown", "ChecklistV8.ProgressiveHome", "ChecklistV8.ProactiveComplianceSummary", "ChecklistV21.IoT" };
        /// <summary>
        /// Tenant key used in nearly every query; it falls back to the session value and then to an
        /// empty string, so a missing tenant matches only rows stored with an empty tenant.
        /// </summary>
        private string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
        /// <summary>
        /// Recorded as updated_by and created_by, and compared with the execution's executor in
        /// AnalyzeVision; the last fallback is the authenticated identity name.
        /// </summary>
        private string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
        /// <summary>
        /// Falls back to the "modulo" query-string value, which becomes an empty string when
        /// absent.
        /// </summary>
        private string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
        private bool IsAdmin => MyCheckCanManageApplication;

        private SqliteConnection Open()
        {
            // Runs the schema check on every connection, so each action can assume the mc_ tables
            // exist.
            var c = new SqliteConnection($"Data Source={fmychecklistpath()}"); c.Open(); MyCheckListAdvancedSchema.Ensure(c); return c;
        }

        [HttpGet("flags")]
        public IActionResult Flags()
        {
            // Saved flags are read case-insensitively, so a row stored under a different casing
            // still applies to the matching name.
            using var c = Open();
            var saved = Rows(c, "SELECT flag_name,enabled FROM mc_feature_flags WHERE tenant=@tenant AND module=@module", ("@tenant", Empresa), ("@module", Modulo)).ToDictionary(x => Convert.ToString(x["flag_name"]) ?? "", x => Convert.ToInt32(x["enabled"]) == 1, StringComparer.OrdinalIgnoreCase);
            // A flag with no saved row reports enabled; only a stored 0 turns it off. For example,
            // with one row enabled=0 for ChecklistV7.MiniCharts, that flag is false and the other
            // twelve are true.
            return Json(FlagNames.Select(name => new { name, enabled = !saved.TryGetValue(name, out bool v) || v }));
        }

        [HttpPost("flags/{name}")]
        public IActionResult SetFlag(string name, [FromBody] FeatureFlagInput input)
        {
            if (!IsAdmin) return Forbid();
            // The name check ignores case, but the name is stored exactly as it came in the URL.
            if (!FlagNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return BadRequest(new { success = false, message = "Feature flag desconhecida." });
            using var c = Open();
            // Upsert: the first call inserts the row, and later calls for the same tenant, module
            // and name overwrite enabled, updated_by and updated_at.
            Exec(c, "INSERT INTO mc_feature_flags(tenant,module,flag_name,enabled,updated_by,updated_at) VALUES(@tenant,@module,@name,@enabled,@user,CURRENT_TIMESTAMP) ON CONFLICT(tenant,module,flag_name) DO UPDATE SET enabled=excluded.enabled,updated_by=excluded.updated_by,updated_at=excluded.updated_at", ("@tenant", Empresa), ("@module", Modulo), ("@name", name), ("@enabled", input.Enabled ? 1 : 0), ("@user", Usuario));
            return Json(new { success = true });
        }

        [HttpGet("references/{checklistVersionId:long}/{fieldKey}")]
        public IActionResult References(long checklistVersionId, string fieldKey)
        {
            // Returns 404 when the version isn't in this tenant and module; draft status is not
            // required for reading.
            using var c = Open(); if (!ChecklistExists(c, checklistVersionId)) return NotFound();
            // content_url is built in SQL so the client can fetch each image through
            // ReferenceContent without knowing the stored file name.
            var rows = Rows(c, "SELECT id,reference_kind,caption,sort_order,created_at,'/MyCheckList/api/advanced/references/'||id||'/content' content_url FROM mc_ai_reference_media WHERE tenant=@tenant AND checklist_version_id=@version AND field_key=@field AND is_active=1 ORDER BY sort_order,id", ("@tenant", Empresa), ("@version", checklistVersionId), ("@field", fieldKey));
            return Json(rows);
        }

        [HttpPost("references"), RequestSizeLimit(15 * 1024 * 1024)]
        public async Task<IActionResult> UploadReference(IFormFile file, long checklistVersionId, string fieldKey, string referenceKind = "context", string caption = "")
        {
            if (!IsAdmin) return Forbid();
            // Both the declared content type and the extension must pass; an empty file or one
            // whose type doesn't start with image/ is rejected before the database is opened.
            if (file == null || file.Length == 0 || !file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return BadRequest(new { success = false, message = "Selecione uma imagem válida." });
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (!new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif" }.Contains(ext)) return BadRequest(new { success = false, message = "Formato de imagem não permitido." });
            using var c = Open();
            // Only a draft version in the current tenant and module can receive references;
            // logical_id is read here to be stored with the new row.
            var checklist = Row(c, "SELECT id,logical_id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", checklistVersionId), ("@tenant", Empresa), ("@module", Modulo));
            if (checklist == null) return BadRequest(new { success = false, message = "Referências só podem ser alteradas na versão em rascunho." });
            referenceKind = NormalizeKind(referenceKind);
            fieldKey = (fieldKey ?? "").Trim();
            // An empty field key is rejected only after the draft check.
            if (String.IsNullOrWhiteSpace(fieldKey)) return BadRequest(new { success = false, message = "Salve o rascunho e tente adicionar a imagem novamente." });
            var folder = Path.Combine(mpathr(), "App_Data", "MyCheckList", "references"); Directory.CreateDirectory(folder);
            // The file is written under a new GUID plus the original extension, so the client's
            // name never reaches the disk; the file is saved before the row is inserted.
            var stored = $"{Guid.NewGuid():N}{ext}"; await using (var s = System.IO.File.Create(Path.Combine(folder, stored))) await file.CopyToAsync(s);
            // The next sort order is one past the current maximum for this field, counting
            // inactive rows too, and it is 0 when none exist. For example, existing orders 0, 1
            // and 4 give 5.
            var nextOrder = Convert.ToInt32(Scalar(c, "SELECT COALESCE(MAX(sort_order),-1)+1 FROM mc_ai_reference_media WHERE tenant=@tenant AND checklist_version_id=@version AND field_key=@field", ("@tenant", Empresa), ("@version", checklistVersionId), ("@field", fieldKey)));
            // media_url holds only the stored file name; ReferenceContent and AnalyzeVision join
            // it to the references folder.
            var id = Insert(c, "INSERT INTO mc_ai_reference_media(tenant,checklist_logical_id,checklist_version_id,field_key,media_url,reference_kind,caption,sort_order,created_by,created_at,is_active) VALUES(@tenant,@logical,@version,@field,@url,@kind,@caption,@sort,@user,CURRENT_TIMESTAMP,1)", ("@tenant", Empresa), ("@logical", checklist["logical_id"]), ("@version", checklistVersionId), ("@field", fieldKey), ("@url", stored), ("@kind", referenceKind), ("@caption", caption ?? ""), ("@sort", nextOrder), ("@user", Usuario));
            return Json(new { success = true, id, url = $"/MyCheckList/api/advanced/references/{id}/content" });
        }

        [HttpPut("references/{id:long}")]
        public IActionResult UpdateReference(long id, [FromBody] ReferenceMediaInput input)
        {
            if (!IsAdmin) return Forbid();
            using var c = Open();
            // The subquery limits edits to active rows on draft versions of this tenant and
            // module, and a negative sort order is stored as 0.
            int changed = Exec(c, "UPDATE mc_ai_reference_media SET reference_kind=@kind,caption=@caption,sort_order=@sort WHERE id=@id AND tenant=@tenant AND is_active=1 AND checklist_version_id IN(SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND status='draft')", ("@kind", NormalizeKind(input.ReferenceKind)), ("@caption", input.Caption ?? ""), ("@sort", Math.Max(0, input.SortOrder)), ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            // Zero affected rows covers an unknown id, an inactive row and a non-draft version
            // alike, and each gives 404.
            return changed == 0 ? NotFound() : Json(new { success = true });
        }

        [HttpDelete("references/{id:long}")]
        public IActionResult DeleteReference(long id)
        {
            if (!IsAdmin) return Forbid();
            using var c = Open();
            // Soft delete: the row keeps its data with is_active=0. The filter doesn't check
            // is_active, so deleting an already inactive reference on a draft still counts as a
            // change and returns success.
            int changed = Exec(c, "UPDATE mc_ai_reference_media SET is_active=0 WHERE id=@id AND tenant=@tenant AND checklist_version_id IN(SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND status='draft')", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            return changed == 0 ? NotFound() : Json(new { success = true });
        }

        [HttpGet("references/{id:long}/content")]
        public IActionResult ReferenceContent(long id)
        {
            using var c = Open();
            // Reading needs no admin rights, but the reference must be active and its checklist
            // must be in the caller's tenant and module.
            var row = Row(c, "SELECT r.media_url FROM mc_ai_reference_media r JOIN mc_checklists ch ON ch.id=r.checklist_version_id WHERE r.id=@id AND r.tenant=@tenant AND ch.module=@module AND r.is_active=1", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            if (row == null) return NotFound();
            // Only the file-name part of the stored value is used, so any directory parts in
            // media_url are dropped before the path is built.
            string name = Path.GetFileName(Convert.ToString(row["media_url"]));
            string physical = Path.Combine(mpathr(), "App_Data", "MyCheckList", "references", name);
            if (!System.IO.File.Exists(physical)) return NotFound();
            // The MIME type comes from the extension; .jpg, .jpeg and anything else unlisted are
            // served as image/jpeg.
            string ext = Path.GetExtension(physical).ToLowerInvariant(); string mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : ext == ".gif" ? "image/gif" : "image/jpeg";
            return PhysicalFile(physical, mime);
        }

        [HttpPost("vision/analyze")]
        public async Task<IActionResult> AnalyzeVision([FromBody] VisionAnalyzeInput input)
        {
            using var c = Open();
            // The join pins the question, its checklist and the execution to one checklist in this
            // tenant and module; the executor is read for the ownership check below.
            var q = Row(c, "SELECT q.*,ch.logical_id,ch.module,e.executor FROM mc_questions q JOIN mc_checklists ch ON ch.id=q.checklist_id JOIN mc_executions e ON e.checklist_id=ch.id WHERE q.id=@question AND e.id=@execution AND e.tenant=@tenant AND ch.module=@module", ("@question", input.QuestionId), ("@execution", input.ExecutionId), ("@tenant", Empresa), ("@module", Modulo));
            // A non-admin who isn't the execution's executor gets the same 404 as a missing
            // question, so the response doesn't reveal whether the execution exists.
            if (q == null || (!IsAdmin && !String.Equals(Convert.ToString(q["executor"]), Usuario, StringComparison.OrdinalIgnoreCase))) return NotFound();
            // The evidence must belong to this exact execution and question, so an evidence id
            // from another execution is rejected.
            var e = Row(c, "SELECT * FROM mc_evidence WHERE id=@id AND tenant=@tenant AND execution_id=@execution AND question_id=@question", ("@id", input.EvidenceId), ("@tenant", Empresa), ("@execution", input.ExecutionId), ("@question", input.QuestionId));
            if (e == null) return BadRequest(new { success = false, message = "Evidência não encontrada." });
            // With no configured key the call returns success=false with confirm=true, so the
            // client falls back to manual confirmation instead of an error.
            string key = fgptkey(Empresa, Usuario); if (String.IsNullOrWhiteSpace(key)) return Json(new { success = false, confirm = true, message = "O provedor configurado não possui Vision disponível. Confirme manualmente." });
            // PhysicalMediaPath returns null both for a path outside the application root and for
            // a missing file.
            string evidencePath = PhysicalMediaPath(Convert.ToString(e["file_path"])); if (evidencePath == null) return BadRequest(new { success = false, message = "Arquivo da evidência não encontrado." });
            // References are read from the question's own checklist version and field, active
            // only, in the same order the admin UI shows, capped at six.
            var refs = Rows(c, "SELECT * FROM mc_ai_reference_media WHERE tenant=@tenant AND checklist_version_id=@version AND field_key=@field AND is_active=1 ORDER BY sort_order,id LIMIT 6", ("@tenant", Empresa), ("@version", q["checklist_id"]), ("@field", q["field_key"]));
            var contentItems = new List<object>();
            // The prompt asks for a fixed JSON shape; the parsing below reads exactly the keys
            // named here.
            contentItems.Add(new { type = "input_text", text = $"Analise a evidência da pergunta '{q["label"]}'. Critério: {q["ai_criteria"]}. Instrução adicional: {q["ai_instruction"]}. Tolerância: {q["ai_tolerance"]}. As imagens seguintes, quando existirem, são referências contextuais e não verdade matemática. Responda SOMENTE JSON válido: {{\"extractedFacts\":[\"...\"],\"suggestedCompliance\":\"conforme|nao_conforme|incerto\",\"confidence\":0.0,\"shortReason\":\"...\",\"flags\":[\"...\"]}}." });
            contentItems.Add(new { type = "input_text", text = "Evidência real a avaliar:" });
            // The evidence image goes before any references, so the model sees it first, right
            // after its label.
            contentItems.Add(new { type = "input_image", image_url = DataUrl(evidencePath) });
            // Each reference whose file exists adds a caption line and then its image; a reference
            // with a missing file is skipped silently and is still counted in referencesUsed.
            foreach (var r in refs) { var p = Path.Combine(mpathr(), "App_Data", "MyCheckList", "references", Path.GetFileName(Convert.ToString(r["media_url"]))); if (System.IO.File.Exists(p)) { contentItems.Add(new { type = "input_text", text = $"Referência {r["reference_kind"]}: {r["caption"]}" }); contentItems.Add(new { type = "input_image", image_url = DataUrl(p) }); } }
            try
            {
                // A new client with a three-minute timeout is made for each call; a timeout throws
                // and ends in the catch below.
                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(3) };
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
                var payload = JsonSerializer.Serialize(new { model = "gpt-4.1-mini", input = new[] { new { role = "user", content = contentItems } }, max_output_tokens = 700 });
                using var response = await client.PostAsync("https://api.openai.com/v1/responses", new System.Net.Http.StringContent(payload, Encoding.UTF8, "application/json"));
                var responseBody = await response.Content.ReadAsStringAsync();
                // A non-success status is returned as a manual-confirmation response carrying the
                // provider's status code, not as an HTTP error.
                if (!response.IsSuccessStatusCode) return Json(new { success = false, confirm = true, message = "Vision indisponível; confirme manualmente.", provider = "openai", statusCode = (int)response.StatusCode });
                // The top-level output_text is preferred; otherwise FindOutputText takes the first
                // string "text" property found anywhere in the reply.
                using var d = JsonDocument.Parse(responseBody); string text = d.RootElement.TryGetProperty("output_text", out var ot) ? ot.GetString() : FindOutputText(d.RootElement);
                // Code fences are stripped before parsing, and an empty reply becomes "{}", which
                // gives confidence 0 and compliance "incerto".
                string cleaned = (text ?? "{}").Replace("```json", "").Replace("```", "").Trim();
                // A missing or non-numeric confidence becomes 0.0, which is below any positive
                // threshold.
                using var j = JsonDocument.Parse(cleaned); var root = j.RootElement; double confidence = root.TryGetProperty("confidence", out var cEl) && cEl.TryGetDouble(out double cv) ? cv : 0.0;
                string compliance = root.TryGetProperty("suggestedCompliance", out var sEl) ? sEl.GetString() : "incerto"; string reason = root.TryGetProperty("shortReason", out var rEl) ? rEl.GetString() : "Análise visual sem justificativa estruturada.";
                // When the question has no ai_confidence, the threshold defaults to 0.7; for
                // example a confidence of 0.65 would then need confirmation.
                double threshold = Convert.ToDouble(q["ai_confidence"] ?? 0.7);
                // Confirmation is required when confidence is under the threshold or when
                // require_human_confirmation is 1 or null; a verdict is only auto-accepted when
                // both checks pass. Missing extractedFacts or flags serialize as null.
                return Json(new { success = true, extractedFacts = root.TryGetProperty("extractedFacts", out var ef) ? ef.Clone() : (JsonElement?)null, suggestedCompliance = compliance, confidence, shortReason = reason, flags = root.TryGetProperty("flags", out var fl) ? fl.Clone() : (JsonElement?)null, needsConfirmation = confidence < threshold || Convert.ToInt32(q["require_human_confirmation"] ?? 1) == 1, provider = "openai", model = "gpt-4.1-mini", referencesUsed = refs.Count });
            }
            catch
            {
                // Any exception here, including unparseable JSON from the model or a failed file
                // read, gives the same manual-confirmation response.
                return Json(new { success = false, confirm = true, message = "A análise visual falhou; confirme manualmente." });
            }
        }

        /// <summary>
        /// Counts matching rows in this tenant and module without checking status, so both drafts
        /// and published versions count as existing.
        /// </summary>
        private bool ChecklistExists(SqliteConnection c, long id) => Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo))) > 0;
        private string PhysicalMediaPath(string relative)
        {
            if (String.IsNullOrWhiteSpace(relative)) return null;
            // Leading slashes are trimmed so Path.Combine doesn't treat the value as rooted, and
            // forward slashes are turned into the platform separator before the full path is
            // resolved.
            string full = Path.GetFullPath(Path.Combine(mpathr(), relative.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar)));
            string root = Path.GetFullPath(mpathr());
            // Resolving first and then comparing prefixes rejects values such as "../" that escape
            // the application root; the file must also exist.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(full) ? full : null;
        }
        /// <summary>
        /// Reads the whole file into memory and inlines it as base64; .png and .webp keep their own
        /// MIME type and every other extension is labeled image/jpeg.
        /// </summary>
        private static string DataUrl(string path) { var mime = Path.GetExtension(path).ToLowerInvariant() == ".png" ? "image/png" : Path.GetExtension(path).ToLowerInvariant() == ".webp" ? "image/webp" : "image/jpeg"; return $"data:{mime};base64,{Convert.ToBase64String(System.IO.File.ReadAllBytes(path))}"; }
        /// <summary>
        /// Depth-first search in document order; it returns the first property named "text" whose
        /// value is a string, or null if none is found.
        /// </summary>
        private static string FindOutputText(JsonElement root) { if (root.ValueKind == JsonValueKind.Object) { foreach (var p in root.EnumerateObject()) { if (p.NameEquals("text") && p.Value.ValueKind == JsonValueKind.String) return p.Value.GetString(); var nested = FindOutputText(p.Value); if (nested != null) return nested; } } else if (root.ValueKind == JsonValueKind.Array) { foreach (var item in root.EnumerateArray()) { var nested = FindOutputText(item); if (nested != null) return nested; } } return null; }
        /// <summary>
        /// Matching ignores case; English and Portuguese forms map to the same stored value, and
        /// null or any other value becomes "context".
        /// </summary>
        private static string NormalizeKind(string value) => (value ?? "").ToLowerInvariant() switch { "conforme" or "compliant" => "compliant", "nao_conforme" or "noncompliant" => "noncompliant", _ => "context" };

        /// <summary>
        /// Returns the number of affected rows; UpdateReference and DeleteReference treat 0 as not
        /// found.
        /// </summary>
        private static int Exec(SqliteConnection c, string sql, params (string, object)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteNonQuery(); }
        /// <summary>
        /// last_insert_rowid is per connection, so the id read must use the same connection as the
        /// insert.
        /// </summary>
        private static long Insert(SqliteConnection c, string sql, params (string, object)[] p) { Exec(c, sql, p); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT last_insert_rowid()"; return (long)(cmd.ExecuteScalar() ?? 0L); }
        /// <summary>
        /// A null result from ExecuteScalar becomes 0, so callers can convert it without a null
        /// check.
        /// </summary>
        private static object Scalar(SqliteConnection c, string sql, params (string, object)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteScalar() ?? 0; }
        /// <summary>
        /// Returns null when the query has no rows, which callers use as their not-found test.
        /// </summary>
        private static Dictionary<string, object> Row(SqliteConnection c, string sql, params (string, object)[] p) => Rows(c, sql, p).FirstOrDefault();
        private static List<Dictionary<string, object>> Rows(SqliteConnection c, string sql, params (string, object)[] p)
        {
            using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); var list = new List<Dictionary<string, object>>();
            // Keys are column names, so with q.* plus joined columns a repeated name keeps the
            // last value; SQL NULL is stored as C# null.
            while (r.Read()) { var d = new Dictionary<string, object>(); for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); list.Add(d); }
            return list;
        }
        /// <summary>
        /// Null values are sent as DBNull, since a parameter with a null value would not be bound.
        /// </summary>
        private static void Add(SqliteCommand cmd, params (string, object)[] p) { foreach (var x in p) cmd.Parameters.AddWithValue(x.Item1, x.Item2 ?? DBNull.Value); }
    }
}
