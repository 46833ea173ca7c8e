/*
 * Serves the MyCheckList HTTP endpoints for saving the app's friendly name and image, relaying
 * prompts to an AI helper, listing published checklists and Copilot conversations, exporting a
 * conversation, and reading questions from an .xlsx template. Most queries are scoped by Empresa
 * and Modulo, and conversation queries also by Usuario. The database endpoints call EnsureDatabase
 * before Open and Query. The Excel import runs headers, types and rules through the normalizers
 * below and returns the parsed questions without storing them. ValidateQuestionDefinition returns
 * null for a valid type/rule/value combination, or a Portuguese error message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class MyCheckListController : MyCheckListModuleController
    {
        /// <summary>
        /// Admin-only update of the app's display name and optional image. The 5,242,880-byte limit
        /// equals 5 × 1024 × 1024.
        /// </summary>
        [HttpPost("api/application-settings")]
        [RequestSizeLimit(5_242_880)]
        public async Task<IActionResult> SaveApplicationSettings([FromForm] string? friendlyName, IFormFile? image)
        {
            if (!IsAdmin) return Forbid();
            // A null name becomes empty here, so the next check rejects both null and
            // whitespace-only names.
            friendlyName = (friendlyName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(friendlyName)) return BadRequest(new { erro = "Informe o nome amigável do aplicativo." });
            // The trimmed company and module are both the key of the UPDATE and parts of the
            // stored file name.
            var company = Empresa.Trim(); var module = Modulo.Trim();
            if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(module)) return BadRequest(new { erro = "Empresa ou módulo não identificado." });

            string? imageName = null;
            // An empty upload counts as no image, which leaves the existing image column
            // untouched.
            if (image is not null && image.Length > 0)
            {
                var ext = Path.GetExtension(image.FileName).ToLowerInvariant();
                // The extension is lowercased first, so names like LOGO.PNG are accepted.
                if (!new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif" }.Contains(ext)) return BadRequest(new { erro = "Use uma imagem PNG, JPG, WEBP ou GIF." });
                // The "N" Guid format adds 32 hex digits without hyphens, giving every upload a
                // fresh name and never overwriting an earlier file.
                imageName = $"mychecklist_{SafeFilePart(company)}_{SafeFilePart(module)}_{Guid.NewGuid():N}{ext}";
                // CreateDirectory does nothing when the folder already exists.
                var dir = Path.Combine(mpathr(), "wwwroot", "images"); Directory.CreateDirectory(dir);
                // The file is written to disk before the database row is updated.
                await using var stream = System.IO.File.Create(Path.Combine(dir, imageName));
                await image.CopyToAsync(stream);
            }

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection(fconexaoap());
            connection.Open();
            using var command = connection.CreateCommand();
            // The image column appears in the statement only when a new file was saved, so a
            // name-only change keeps the current image.
            command.CommandText = imageName is null
                ? "UPDATE aplicativos SET amigavel=@friendly WHERE empresa=@company AND modulo=@module"
                : "UPDATE aplicativos SET amigavel=@friendly,image=@image WHERE empresa=@company AND modulo=@module";
            command.Parameters.AddWithValue("@friendly", friendlyName);
            command.Parameters.AddWithValue("@company", company);
            command.Parameters.AddWithValue("@module", module);
            if (imageName is not null) command.Parameters.AddWithValue("@image", imageName);
            var updated = command.ExecuteNonQuery();
            // Zero affected rows means no aplicativos row matches this company and module.
            if (updated == 0) return NotFound(new { erro = "O aplicativo não foi encontrado no cadastro de Aplicativos." });

            // The URL is relative to wwwroot, matching the folder the file was written to.
            return Json(new { ok = true, friendlyName, imageName, imageUrl = imageName is null ? null : "/images/" + imageName });
        }

        [HttpPost("api/ai")]
        public async Task<IActionResult> AskAi([FromBody] AiInput input)
        {
            // A blank prompt is rejected before the AI helper is called. Null context and file
            // name are passed on as empty strings.
            if (string.IsNullOrWhiteSpace(input.Prompt)) return BadRequest(new { erro = "Informe o contexto para a IA." });
            // The helper controller reuses this request's ControllerContext, so it sees the same
            // HttpContext and user.
            var controller = new DefaultWebController { ControllerContext = ControllerContext };
            var result = await controller.AcessarIA("Você é o copiloto do MyCheckList. Use somente os fatos fornecidos, não invente critérios, seja objetivo e mantenha decisão humana quando houver ambiguidade.", input.Prompt, input.ContextJson ?? "", input.FileName ?? "");
            return result;
        }

        [HttpGet("api/copilot/checklists")]
        public IActionResult CopilotChecklists()
        {
            // Lists the latest published version of each checklist the caller may use.
            if (!HasApplicationAccess()) return Forbid();
            EnsureDatabase();
            using var connection = Open();
            var ready = Query(connection, "SELECT id,logical_id,name,version,access_mode,assigned_users,assigned_groups,assigned_profiles\nFROM mc_checklists WHERE tenant=@tenant AND module=@module AND status='published' ORDER BY name,version DESC",
                ("@tenant", Empresa), ("@module", Modulo));
            // Admins see every published checklist; other users only those IsAssignedToCurrentUser
            // accepts.
            if (!IsAdmin) ready = ready.Where(IsAssignedToCurrentUser).ToList();
            // Rows are grouped by logical_id, and a row with an empty one forms its own group,
            // keyed "checklist-{id}". In each group the highest version wins: versions 1, 3 and 2
            // of one logical id yield only V3, shown as "Name — V3".
            var versions = ready.GroupBy(x => Convert.ToString(x["logical_id"]) is { Length: > 0 } lid ? lid : $"checklist-{x["id"]}")
                .Select(g => g.OrderByDescending(x => Convert.ToInt32(x["version"])).First()).OrderBy(x => Convert.ToString(x["name"]))
                .Select(x => new { logicalId = Convert.ToString(x["logical_id"]), name = Convert.ToString(x["name"]), version = Convert.ToInt32(x["version"]), displayName = $"{x["name"]} — V{x["version"]}" });
            return Json(versions);
        }

        [HttpGet("api/copilot/conversations")]
        public IActionResult CopilotConversations()
        {
            if (!IsAdmin) return Forbid();
            EnsureDatabase();
            using var connection = Open();
            // When the CopilotHistory feature is off, the endpoint answers 404 rather than 403.
            if (!FeatureEnabled(connection, "ChecklistV7.CopilotHistory")) return NotFound();
            // Each correlated subquery reads the snapshot with the highest id for its
            // conversation. A conversation without snapshots gets nulls for count and period.
            // Archived conversations are excluded.
            return Json(Query(connection, @"SELECT cv.id,cv.title,cv.last_message_at,cv.is_favorite,(SELECT execution_count FROM mc_copilot_scope_snapshots s WHERE s.conversation_id=cv.id ORDER BY s.id DESC LIMIT 1) execution_count,(SELECT period_start FROM mc_copilot_scope_snapshots s WHERE s.conversation_id=cv.id ORDER BY s.id DESC LIMIT 1) period_start,(SELECT period_end FROM mc_copilot_scope_snapshots s WHERE s.conversation_id=cv.id ORDER BY s.id DESC LIMIT 1) period_end FROM mc_copilot_conversations cv WHERE cv.tenant=@tenant AND cv.module=@module AND cv.user_id=@user AND cv.is_archived=0 ORDER BY cv.last_message_at DESC", ("@tenant", Empresa), ("@module", Modulo), ("@user", Usuario)));
        }

        [HttpGet("api/copilot/conversations/{id:long}")]
        public IActionResult CopilotConversation(long id)
        {
            if (!IsAdmin) return Forbid();
            EnsureDatabase();
            using var connection = Open();
            if (!FeatureEnabled(connection, "ChecklistV7.CopilotHistory")) return NotFound();
            // The lookup also matches tenant, module and user, so another user's id yields 404.
            var conversation = Query(connection, "SELECT * FROM mc_copilot_conversations WHERE id=@id AND tenant=@tenant AND module=@module AND user_id=@user", ("@id", id), ("@tenant", Empresa), ("@module", Modulo), ("@user", Usuario)).FirstOrDefault();
            if (conversation == null) return NotFound();
            // Messages are filtered only by conversation id, since ownership was checked on the
            // line above.
            var messages = Query(connection, "SELECT * FROM mc_copilot_messages WHERE conversation_id=@id ORDER BY id", ("@id", id));
            return Json(new { conversation, messages });
        }

        [HttpGet("api/copilot/conversations/{id:long}/export")]
        public IActionResult ExportCopilotConversation(long id, string format = "html")
        {
            if (!IsAdmin) return Forbid();
            EnsureDatabase();
            using var connection = Open();
            var conversation = Query(connection, "SELECT * FROM mc_copilot_conversations WHERE id=@id AND tenant=@tenant AND module=@module AND user_id=@user", ("@id", id), ("@tenant", Empresa), ("@module", Modulo), ("@user", Usuario)).FirstOrDefault();
            if (conversation == null) return NotFound();
            var messages = Query(connection, "SELECT role,content,created_at FROM mc_copilot_messages WHERE conversation_id=@id ORDER BY id", ("@id", id));
            // Exporting a conversation without messages is refused with 400.
            if (messages.Count == 0) return BadRequest(new { erro = "Faça uma pergunta ao Copiloto antes de exportar." });
            // The format match ignores case, and any value other than txt or pdf returns the HTML
            // report.
            if (format.Equals("txt", StringComparison.OrdinalIgnoreCase))
            {
                // Each message becomes "[created_at] role:" followed by its content on the next
                // line. Messages are separated by a blank line.
                var textLines = string.Join("\n\n", messages.Select(m => $"[{m["created_at"]}] {m["role"]}:\n{m["content"]}"));
                return File(Encoding.UTF8.GetBytes(textLines), "text/plain", $"copiloto-{id}.txt");
            }
            var html = BuildCopilotExportHtml(connection, id, conversation, messages);
            if (format.Equals("pdf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The PDF is rendered from the same HTML used for the HTML export. An empty
                    // byte array is thrown as an error so it takes the logged failure path.
                    var pdf = MyCheckListDocumentRenderer.HtmlToPdf(html);
                    if (pdf.Length == 0) throw new InvalidDataException("Conversor retornou PDF vazio.");
                    return File(pdf, "application/pdf", $"Relatorio-Copiloto-{id}.pdf");
                }
                catch (Exception ex)
                {
                    // The trace identifier goes into both the log and the response, so a client
                    // error can be matched to its log entry.
                    var correlation = HttpContext.TraceIdentifier;
                    grava_log("Erro ao exportar PDF do Copiloto", $"correlation={correlation}; conversation={id}; {ex}", "", 0);
                    return StatusCode(500, new { erro = "Não foi possível exportar o PDF agora. A versão HTML continua disponível.", correlationId = correlation });
                }
            }
            return File(Encoding.UTF8.GetBytes(html), "text/html", $"Relatorio-Copiloto-{id}.html");
        }

        /// <summary>
        /// Parses an uploaded template into question drafts for the client. The limit of 10,485,760
        /// bytes equals 10 × 1024 × 1024.
        /// </summary>
        [HttpPost("api/import-excel")]
        [RequestSizeLimit(10_485_760)]
        public IActionResult ImportExcel(IFormFile file)
        {
            if (file == null || file.Length == 0) return BadRequest(new { erro = "Selecione um arquivo Excel." });
            if (!Path.GetExtension(file.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { erro = "Use o modelo no formato .xlsx." });
            try
            {
                using var stream = file.OpenReadStream();
                using var workbook = new XSSFWorkbook(stream);
                // Falls back to the first sheet when no sheet is named "Perguntas".
                var sheet = workbook.GetSheet("Perguntas") ?? workbook.GetSheetAt(0);
                // LastRowNum is zero-based, so a value below 1 means the sheet has at most the
                // header row.
                if (sheet == null || sheet.LastRowNum < 1) return BadRequest(new { erro = "A planilha não possui perguntas." });
                // The pt-BR formatter turns numbers and dates into text the way a Brazilian Excel
                // displays them.
                var formatter = new DataFormatter(CultureInfo.GetCultureInfo("pt-BR"));
                var header = sheet.GetRow(0);
                var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Headers are normalized, so "Valor Esperado" becomes "valoresperado". If two
                // headers normalize the same, the later column wins.
                for (var i = 0; i < header.LastCellNum; i++) columns[NormalizeHeader(formatter.FormatCellValue(header.GetCell(i)))] = i;
                if (!columns.ContainsKey("pergunta")) return BadRequest(new { erro = "Coluna obrigatória 'Pergunta' não encontrada. Baixe e utilize o modelo oficial." });
                var imported = new List<QuestionInput>();
                var warnings = new List<string>();
                for (var r = 1; r <= sheet.LastRowNum; r++)
                {
                    var row = sheet.GetRow(r);
                    // The local function captures row. It is declared before the null check but
                    // only called after it.
                    string Cell(string name) => columns.TryGetValue(name, out var c) ? formatter.FormatCellValue(row.GetCell(c)).Trim() : "";
                    if (row == null) continue;
                    var label = Cell("pergunta");
                    // Rows without a question label are skipped without a warning.
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    var type = NormalizeType(Cell("tipo"));
                    var rule = NormalizeRule(Cell("regra"));
                    // Warnings report r + 1 so the number matches Excel's 1-based row numbers.
                    if (type == null) { warnings.Add($"Linha {r + 1}: tipo inválido; usado Texto."); type = "text"; }
                    if (rule == null) { warnings.Add($"Linha {r + 1}: regra inválida; usada Sem regra."); rule = ""; }
                    // A column missing from the sheet reads as "", so FieldKey may be empty and
                    // Required and AiEnabled are false.
                    imported.Add(new QuestionInput { FieldKey = Cell("chave"), Label = label, Type = type, Required = IsYes(Cell("obrigatoria")), AiEnabled = IsYes(Cell("ia")), ExpectedValue = Cell("valoresperado"), RuleOperator = rule });
                }
                if (imported.Count == 0) return BadRequest(new { erro = "Nenhuma pergunta válida foi encontrada." });
                return Json(new { ok = true, questions = imported, warnings });
            }
            catch (Exception ex) { return BadRequest(new { erro = "Não foi possível ler o Excel: " + ex.Message }); }
        }
        /// <summary>
        /// Decomposes to FormD, drops combining marks, removes plain spaces and lowercases, so
        /// "Número" becomes "numero" and "Sim/Não" becomes "sim/nao".
        /// </summary>
        private static string NormalizeHeader(string value) => new string((value ?? "").Normalize(System.Text.NormalizationForm.FormD).Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()).Replace(" ", "").ToLowerInvariant();

        /// <summary>
        /// Anything outside this list, including an empty string, counts as no.
        /// </summary>
        private static bool IsYes(string value) => new[] { "sim", "s", "yes", "y", "1", "true" }.Contains((value ?? "").Trim().ToLowerInvariant());
        /// <summary>
        /// An empty cell means text. "Sim / Não" normalizes to "sim/nao" and maps to yesno. An
        /// unknown value returns null, and the caller then warns and uses text.
        /// </summary>
        private static string? NormalizeType(string value) => NormalizeHeader(value) switch
        {
            "texto" or "text" or "" => "text",
            "yesno" or "sim/nao" or "simnao" => "yesno",
            "numero" or "number" => "number",
            "data" or "date" => "date",
            "photo" or "foto" => "photo",
            _ => null
        };

        /// <summary>
        /// "Deve ser igual" normalizes to "deveserigual" and maps to equals. An empty cell means no
        /// rule, and an unknown value returns null.
        /// </summary>
        private static string? NormalizeRule(string value) => NormalizeHeader(value) switch
        {
            "semregra" or "" => "",
            "deveserigual" or "igual" or "equals" => "equals",
            "deveserdiferente" or "diferente" or "notequals" => "not_equals",
            "minimo" or "min" => "min",
            "maximo" or "max" => "max",
            _ => null
        };

        /// <summary>
        /// Returns null when the question definition is valid, or the first problem found as a
        /// message.
        /// </summary>
        private static string? ValidateQuestionDefinition(QuestionInput q)
        {
            // The import type "text" and a null type are both checked as short_text.
            var type = q.Type == "text" ? "short_text" : q.Type ?? "short_text";
            var rule = q.RuleOperator ?? "";
            // The empty rule is allowed for every type. Keys ignore case, but rule names are
            // matched exactly. Of the imported rules, min and max are listed only for rating.
            var rules = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["short_text"] = new[] { "", "equals", "not_equals", "contains", "not_contains", "starts_with", "ends_with", "regex" },
                ["long_text"] = new[] { "", "equals", "not_equals", "contains", "not_contains", "starts_with", "ends_with", "regex" },
                ["yesno"] = new[] { "", "equals" },
                ["single_choice"] = new[] { "", "equals", "not_equals" },
                ["multi_choice"] = new[] { "", "contains_any", "contains_all", "exactly", "not_contains" },
                ["number"] = new[] { "", "equals", "not_equals", "gt", "gte", "lt", "lte", "between" },
                ["date"] = new[] { "", "equals", "before", "after", "between", "today" },
                ["time"] = new[] { "", "before", "after", "between" },
                ["datetime"] = new[] { "", "equals", "before", "after", "between" },
                ["photo"] = new[] { "", "ai" },
                ["photo_video"] = new[] { "", "presence" },
                ["audio"] = new[] { "", "presence" },
                ["location"] = new[] { "", "within_radius", "outside_radius" },
                ["signature"] = new[] { "" },
                ["rating"] = new[] { "", "min", "max", "between" },
                ["qr"] = new[] { "", "equals", "contains", "starts_with", "regex" },
                ["file"] = new[] { "", "presence" },
                ["video"] = new[] { "", "presence" },
                ["info"] = new[] { "" }
            };
            if (!rules.TryGetValue(type, out var allowed)) return $"tipo '{type}' inválido.";
            if (!allowed.Contains(rule)) return $"regra '{rule}' incompatível com {type}.";
            // Choice types need two distinct non-blank options, compared without case, so ["Sim",
            // "sim", " "] counts as one and fails. This check runs even when no rule is set.
            if (type is "single_choice" or "multi_choice" && (q.Options ?? new List<string>()).Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
                return "adicione pelo menos duas opções para esta pergunta.";
            if (rule == "") return null;
            // The photo "ai" rule is valid only when AI analysis is enabled on the question.
            if (rule == "ai" && type == "photo") return q.AiEnabled ? null : "Avaliar por IA exige Análise por IA habilitada.";
            // These rules need no expected value.
            if (rule is "today" or "presence") return null;
            if (rule is "within_radius" or "outside_radius")
            {
                try
                {
                    // A null config parses as "{}" and fails the property check. Malformed JSON,
                    // or a non-numeric value (TryGetDouble throws on it), reaches the catch. A
                    // radiusMeters of 0 is rejected.
                    using var config = JsonDocument.Parse(q.RuleConfigJson ?? "{}");
                    var root = config.RootElement;
                    if (!root.TryGetProperty("latitude", out var lat) || !root.TryGetProperty("longitude", out var lng) || !root.TryGetProperty("radiusMeters", out var rad) || !lat.TryGetDouble(out _) || !lng.TryGetDouble(out _) || !rad.TryGetDouble(out var radius) || radius <= 0)
                        return "informe latitude, longitude e raio maior que zero.";
                }
                catch { return "configuração de localização inválida."; }
                return null;
            }
            // Every remaining rule compares against an expected value, and between also needs an
            // upper bound.
            if (string.IsNullOrWhiteSpace(q.ExpectedValue)) return "informe o valor esperado.";
            if (rule == "between" && string.IsNullOrWhiteSpace(q.ExpectedValueTo)) return "informe os valores De e Até.";
            // Parsing uses the invariant culture, where "." is the decimal separator, and the
            // upper bound is parsed only for between.
            if (type is "number" or "rating") { if (!decimal.TryParse(q.ExpectedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out _) || (rule == "between" && !decimal.TryParse(q.ExpectedValueTo, NumberStyles.Any, CultureInfo.InvariantCulture, out _))) return "valor numérico esperado inválido."; }
            if (type is "single_choice" or "multi_choice")
            {
                var options = q.Options ?? new List<string>();
                // Several expected values are separated by "|", and each must match an option
                // ignoring case. With options A and B, "a|B" passes and "A|C" fails.
                if ((q.ExpectedValue ?? "").Split('|', StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Any(x => !options.Contains(x, StringComparer.OrdinalIgnoreCase))) return "valor esperado não pertence às opções.";
            }
            return null;
        }
    }
}
