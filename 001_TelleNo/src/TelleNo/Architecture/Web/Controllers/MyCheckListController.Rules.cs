/*
 * Helpers for the checklist controller that judge answers against published rules, word those
 * rules for people, decide who may see or run a checklist and when, and render a Copilot
 * conversation as a standalone HTML report. Evaluate and DescribeExpectedRule read the same
 * question keys (rule_operator, expected_value, expected_value_to): the first flags a breach, and
 * the second states the expectation. The access helpers share SplitCsv, so comma-separated users,
 * groups and profiles are compared trimmed and case-insensitively. ValidateExecutionAvailability
 * and ValidateStartLocation return null to allow a start, or a user-facing message to refuse it.
 * GetApplicationFriendlyName also stores the application image on ViewBag while it looks up the
 * display name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ExcelDataReader;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
namespace TelleNo.Architecture.Web.Controllers
{
    // [Route("MyCheckList")] is declared once, on the main piece, MyCheckListController.cs
    public partial class MyCheckListController : MyCheckListModuleController
    {
        /// <summary>
        /// Returns true when the answer breaks the question's rule, so every branch returns the
        /// negation of the condition the operator asks for. For example, "equals" with expected
        /// "OK" and answer "ok" gives false, because the comparison ignores case.
        /// </summary>
        private static bool Evaluate(Dictionary<string, object> question, string value)
        {
            var op = Convert.ToString(question.GetValueOrDefault("rule_operator")) ?? "";
            // Without an operator, and for AI-judged or presence-only questions, there is nothing
            // to compare here, so the answer never counts as a breach.
            if (op == "" || op == "ai" || op == "presence") return false;
            var left = (value ?? "").Trim(); var right = (Convert.ToString(question.GetValueOrDefault("expected_value")) ?? "").Trim();
            bool Eq() => left.Equals(right, StringComparison.OrdinalIgnoreCase);
            var rightTo = (Convert.ToString(question.GetValueOrDefault("expected_value_to")) ?? "").Trim();
            var type = Convert.ToString(question.GetValueOrDefault("type")) ?? "short_text";
            if (op == "equals") return !Eq();
            if (op == "not_equals") return Eq();
            if (op == "contains") return !left.Contains(right, StringComparison.OrdinalIgnoreCase);
            // For multi-choice questions, not_contains is skipped here and handled later as a set
            // test (see the multi_choice branch below).
            if (op == "not_contains" && type != "multi_choice") return left.Contains(right, StringComparison.OrdinalIgnoreCase);
            if (op == "starts_with") return !left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
            if (op == "ends_with") return !left.EndsWith(right, StringComparison.OrdinalIgnoreCase);
            // The one-second timeout bounds a slow pattern. Any exception, whether an invalid
            // pattern or a timeout, is treated as a breach.
            if (op == "regex") { try { return !System.Text.RegularExpressions.Regex.IsMatch(left, right, System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)); } catch { return true; } }
            // Multi-valued answers and expectations are pipe-separated. For example, answer "A|B"
            // and expected "b|C" give sets {A,B} and {b,C}, which overlap on B, so contains_any
            // passes.
            var actual = left.Split('|', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var expected = right.Split('|', StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (op == "contains_any") return !actual.Overlaps(expected);
            if (op == "contains_all") return !expected.IsSubsetOf(actual);
            if (op == "exactly") return !actual.SetEquals(expected);
            // A multi-choice not_contains breaks the rule when any forbidden option was selected.
            if (op == "not_contains" && type == "multi_choice") return actual.Overlaps(expected);
            // Numbers are parsed with the invariant culture, so "3.5" is read as three and a half.
            // If either side is not a number, evaluation moves on to the date branch.
            if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var ln) && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rn))
            {
                decimal.TryParse(rightTo, NumberStyles.Float, CultureInfo.InvariantCulture, out var rt);
                // For example, "between" with expected "5", upper bound "10" and answer "12"
                // returns true, because 12 > 10. Unknown operators fall to false.
                return op switch { "gt" => ln <= rn, "gte" => ln < rn, "lt" => ln >= rn, "lte" => ln > rn, "min" => ln < rn, "max" => ln > rn, "between" => ln < rn || ln > rt, _ => false };
            }
            // Dates are parsed with the current culture. "today" also needs expected_value to
            // parse as a date before it is reached, and then it compares only the answer's date
            // with today.
            if (DateTime.TryParse(left, out var ld) && DateTime.TryParse(right, out var rd))
            {
                DateTime.TryParse(rightTo, out var rtd);
                return op switch { "before" => ld >= rd, "after" => ld <= rd, "between" => ld < rd || ld > rtd, "today" => ld.Date != DateTime.Today, _ => false };
            }
            return false;
        }
        /// <summary>
        /// Keeps every trimmed, non-blank value of the column in row order. Any distinctness comes
        /// from the SQL that is passed in. A null table gives an empty list.
        /// </summary>
        private List<string> ReadDistinctValues(string sql, string connectionString, string column)
        {
            var result = new List<string>();
            var table = ExecutaSQLDataTable(sql, connectionString, "sqlite", "", "", 0, null);
            if (table != null) foreach (DataRow row in table.Rows) { var value = Convert.ToString(row[column])?.Trim(); if (!string.IsNullOrWhiteSpace(value)) result.Add(value); }
            return result;
        }

        /// <summary>
        /// Builds a self-contained HTML page: a header with the application and tenant, the scope
        /// of the latest snapshot for the conversation, then one section per message. Every
        /// interpolated value goes through H (HTML encoding), except the assistant content, which
        /// is already rendered by MarkdownToSafeHtml.
        /// </summary>
        private string BuildCopilotExportHtml(SqliteConnection c, long conversationId, Dictionary<string, object> conversation, List<Dictionary<string, object>> messages)
        {
            string H(object value) => System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
            // Only the newest scope snapshot (highest id) is used. If there is none, scope is null
            // and the scope fields below fall back to defaults or blanks.
            var scope = Query(c, "SELECT * FROM mc_copilot_scope_snapshots WHERE conversation_id=@id ORDER BY id DESC LIMIT 1", ("@id", conversationId)).FirstOrDefault();
            var logicalIds = (Convert.ToString(scope != null ? scope.GetValueOrDefault("checklist_logical_ids") : null) ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var checklists = Query(c, "SELECT logical_id,name,version FROM mc_checklists WHERE tenant=@tenant AND module=@module AND status='published' ORDER BY name,version DESC", ("@tenant", Empresa), ("@module", Modulo));
            // An empty scope means all checklists. Otherwise each selected logical id is shown
            // once, taken from its first row in name then descending version order, for example
            // "Inspeção — V3".
            var scopeText = logicalIds.Count == 0 ? "Todos os checklists permitidos" : string.Join(", ", checklists.Where(x => logicalIds.Contains(Convert.ToString(x["logical_id"]) ?? "")).GroupBy(x => Convert.ToString(x["logical_id"])).Select(g => { var x = g.First(); return $"{x["name"]} — V{x["version"]}"; }));
            var executor = "Todos"; var status = "Todos";
            try { using var filters = System.Text.Json.JsonDocument.Parse(Convert.ToString(scope != null ? scope.GetValueOrDefault("filters_json") : null) ?? "{}"); if (filters.RootElement.TryGetProperty("Executor", out var e) && !string.IsNullOrWhiteSpace(e.GetString())) executor = e.GetString()!; if (filters.RootElement.TryGetProperty("Status", out var s) && !string.IsNullOrWhiteSpace(s.GetString())) status = s.GetString() == "completed" ? "Concluído" : s.GetString() == "in_progress" ? "Em execução" : s.GetString()!; }
            catch { }
            var messagesHtml = new System.Text.StringBuilder();
            foreach (var m in messages)
            {
                var assistant = string.Equals(Convert.ToString(m["role"]), "Assistant", StringComparison.OrdinalIgnoreCase);
                // User text is encoded and wrapped in a paragraph. Assistant text is Markdown
                // converted to HTML.
                var content = assistant ? MyCheckListDocumentRenderer.MarkdownToSafeHtml(Convert.ToString(m["content"])) : "<p>" + H(m["content"]) + "</p>";
                messagesHtml.Append($"<section class='message {(assistant ? "assistant" : "user")}'><h3>{(assistant ? "Copiloto" : "Pergunta do usuário")}</h3><small>{H(m["created_at"])}</small>{content}</section>");
            }
            // Also sets ViewBag.ApplicationImage and ViewBag.ApplicationImageUrl as a side effect.
            var appName = GetApplicationFriendlyName();
            return $@"<!doctype html><html lang='pt-BR'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>Relatório do Copiloto · {H(appName)}</title><style>{MyCheckListDocumentRenderer.DocumentCss}</style></head><body><main class='document'><header><small>MYBI · MYCHECK</small><h1>Relatório do Copiloto</h1><div>{H(appName)} · {H(Empresa)}</div><small>Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}</small></header><section class='filters'><h2>Escopo analisado</h2><p><b>Checklists:</b> {H(scopeText)}<br><b>Período:</b> {H(scope != null ? scope.GetValueOrDefault("period_start") : null)} a {H(scope != null ? scope.GetValueOrDefault("period_end") : null)}<br><b>Operador:</b> {H(executor)}<br><b>Status:</b> {H(status)}</p></section>{messagesHtml}<footer>Relatório gerado pelo Copiloto administrativo MyCheck. As análises devem ser confirmadas com as evidências operacionais.</footer></main></body></html>";
        }

        /// <summary>
        /// Produces the Portuguese sentence describing what the answer must satisfy, for display
        /// next to an answer. Operators without a case get a generic line, or the expected value if
        /// one is set.
        /// </summary>
        private static string DescribeExpectedRule(Dictionary<string, object> question)
        {
            var op = Convert.ToString(question.GetValueOrDefault("rule_operator")) ?? "";
            var value = Convert.ToString(question.GetValueOrDefault("expected_value")) ?? "";
            var to = Convert.ToString(question.GetValueOrDefault("expected_value_to")) ?? "";
            return op switch
            {
                "equals" => $"Deve ser igual a {value}",
                "not_equals" => $"Deve ser diferente de {value}",
                "contains" => $"Deve conter {value}",
                "not_contains" => $"Não deve conter {value}",
                "gt" => $"Deve ser maior que {value}",
                "gte" => $"Deve ser maior ou igual a {value}",
                "lt" => $"Deve ser menor que {value}",
                "lte" => $"Deve ser menor ou igual a {value}",
                "min" => $"Mínimo esperado: {value}",
                "max" => $"Máximo esperado: {value}",
                "between" => $"Faixa esperada: {value} a {to}",
                "ai" => "Avaliação visual confirmada pelo operador",
                _ => string.IsNullOrWhiteSpace(value) ? "Critério publicado do checklist" : $"Valor esperado: {value}"
            };
        }
        private string GetApplicationFriendlyName()
        {
            // Doubling single quotes keeps the values valid inside the inline SQL string literals
            // below.
            var tenant = Empresa.Replace("'", "''");
            var module = Modulo.Replace("'", "''");
            var dt = ExecutaSQLDataTable($"SELECT amigavel,image FROM aplicativos WHERE lower(trim(empresa))=lower(trim('{tenant}')) AND lower(trim(modulo))=lower(trim('{module}')) LIMIT 1", fconexaoap(), "sqlite", "", "", 0, null);
            // If there is no match for the tenant and module, the lookup retries on the module
            // alone, taking the first row found.
            if (dt == null || dt.Rows.Count == 0) { if (!string.IsNullOrWhiteSpace(module)) dt = ExecutaSQLDataTable($"SELECT amigavel,image FROM aplicativos WHERE lower(trim(modulo))=lower(trim('{module}')) LIMIT 1", fconexaoap(), "sqlite", "", "", 0, null); }
            var name = dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["amigavel"])?.Trim() : "";
            var image = dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0]["image"])?.Trim() : "";
            // Normalises the image to a URL. "logo.png" becomes "/images/logo.png",
            // "images/logo.png" becomes "/images/logo.png", and values starting with "/" or "http"
            // are kept as they are.
            ViewBag.ApplicationImage = image; ViewBag.ApplicationImageUrl = string.IsNullOrWhiteSpace(image) ? "" : image.StartsWith("/") || image.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? image : "/" + (image.StartsWith("images/", StringComparison.OrdinalIgnoreCase) ? image : "images/" + image);
            // Falls back to the module name when there is no row or the friendly name is blank.
            return string.IsNullOrWhiteSpace(name) ? Modulo : name;
        }
        /// <summary>
        /// Replaces each character other than an ASCII letter, digit, underscore or hyphen with an
        /// underscore. For example, "Relatório 1.pdf" becomes "Relat_rio_1_pdf". Null gives "".
        /// </summary>
        private static string SafeFilePart(string value) => System.Text.RegularExpressions.Regex.Replace(value ?? "", "[^a-zA-Z0-9_-]", "_");
        /// <summary>
        /// Delegates the decision to MyCheckListAccessService with the app-level access flag, the
        /// login, the user's groups as a case-insensitive set, and the profiles loaded for this
        /// tenant and user.
        /// </summary>
        private bool IsAssignedToCurrentUser(Dictionary<string, object> checklist)
        {
            return MyCheckListAccessService.CanAccess(checklist, HasApplicationAccess(),
                Usuario, SplitCsv(UserGroups), CurrentUserProfiles());
        }
        private bool HasApplicationAccess() => HasCentralApplicationAccess();
        private HashSet<string> CurrentUserProfiles() => MyCheckListAccessService.LoadProfiles(fconexaop(), Empresa, Usuario);
        /// <summary>
        /// Shows "Name (login)" when a readable name exists and differs from the login. For
        /// example, ("Equipe Norte", "op1") gives "Equipe Norte (op1)". A blank or token-like name
        /// gives just the login.
        /// </summary>
        private static string FriendlyUserText(string friendly, string login)
        {
            var value = (friendly ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value) || LooksTechnical(value)) return login;
            return value.Equals(login, StringComparison.OrdinalIgnoreCase) ? login : value + " (" + login + ")";
        }
        /// <summary>
        /// Treats a value as technical when it is longer than 20 characters or ends in "=", and
        /// also contains only letters, digits, +, /, =, _ or -. A name with spaces never matches.
        /// </summary>
        private static bool LooksTechnical(string value) => (value.Length > 20 || value.EndsWith("=", StringComparison.Ordinal))
                    && System.Text.RegularExpressions.Regex.IsMatch(value, "^[A-Za-z0-9+/=_-]+$");
        private bool SlotAssignedToCurrentUser(Dictionary<string, object> slot)
        {
            var assignedUser = Convert.ToString(slot.GetValueOrDefault("assigned_user"))?.Trim(); var assignedGroup = Convert.ToString(slot.GetValueOrDefault("assigned_group"))?.Trim(); var groups = SplitCsv(UserGroups);
            // && binds before ||. A slot with neither a user nor a group is open to everyone.
            // Otherwise the login must match case-insensitively, or the group must be one of the
            // user's groups. A blank group never matches, because SplitCsv drops empty entries.
            return string.IsNullOrWhiteSpace(assignedUser) && string.IsNullOrWhiteSpace(assignedGroup) || string.Equals(assignedUser, Usuario, StringComparison.OrdinalIgnoreCase) || groups.Contains(assignedGroup ?? "");
        }
        /// <summary>
        /// Trims entries, drops empty ones and compares case-insensitively. Null gives an empty
        /// set.
        /// </summary>
        private static HashSet<string> SplitCsv(string value) => (value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        private static bool CsvContains(string values, string value) => SplitCsv(values).Contains(value);
        /// <summary>
        /// Replaces every assignment row of this checklist version for the tenant: all existing
        /// rows are deleted, then one row is inserted per distinct user, group and profile.
        /// </summary>
        private void SyncAssignments(SqliteConnection connection, long checklistId, ChecklistInput input)
        {
            // If the version has no logical id, "checklist-{id}" is used so the inserted rows
            // still carry one.
            var logicalId = Convert.ToString(ExecuteScalar(connection, "SELECT logical_id FROM mc_checklists WHERE id=@id", ("@id", checklistId))) ?? $"checklist-{checklistId}";
            Execute(connection, "DELETE FROM mc_checklist_assignments WHERE tenant=@tenant AND checklist_version_id=@version", ("@tenant", Empresa), ("@version", checklistId));
            void Add(string type, string csv)
            {
                // Because SplitCsv returns a set, repeated or differently cased entries insert
                // once. valid_from and created_at get the same sortable "s" timestamp.
                foreach (var target in SplitCsv(csv))
                    Execute(connection, "INSERT INTO mc_checklist_assignments(tenant,checklist_logical_id,checklist_version_id,subject_type,subject_value,valid_from,created_at) VALUES(@tenant,@logicalId,@version,@type,@target,@at,@at)", ("@tenant", Empresa), ("@logicalId", logicalId), ("@version", checklistId), ("@type", type), ("@target", target), ("@at", DateTime.Now.ToString("s")));
            }
            Add("user", input.AssignedUsers); Add("group", input.AssignedGroups); Add("profile", input.AssignedProfiles);
        }
        /// <summary>
        /// Runs the checks in order and returns the first refusal message, or null when execution
        /// may start. Later checks are not reached after a refusal.
        /// </summary>
        private string ValidateExecutionAvailability(SqliteConnection connection, Dictionary<string, object> checklist, string user, long slotId)
        {
            var mode = Convert.ToString(checklist["execution_mode"]) ?? "free";
            // Demand and scheduled modes can only run against a released slot (slotId > 0).
            if (mode == "demand" && slotId == 0) return "Este checklist depende de liberação do administrador.";
            if (mode == "scheduled" && slotId == 0) return "Selecione uma ocorrência disponível na agenda.";
            // Any given slot must belong to this tenant and checklist and still be 'available'.
            if (slotId > 0 && !Query(connection, "SELECT id FROM mc_schedule_slots WHERE id=@id AND tenant=@tenant AND checklist_id=@checklist AND status='available'", ("@id", slotId), ("@tenant", Empresa), ("@checklist", checklist["id"])).Any()) return "Esta ocorrência não está disponível.";
            var now = DateTime.Now;
            // Start and end dates are compared by calendar day only, so the whole end day is still
            // allowed.
            if (DateTime.TryParse(Convert.ToString(checklist["start_date"]), out var start) && now.Date < start.Date) return $"Disponível a partir de {start:dd/MM/yyyy}.";
            if (DateTime.TryParse(Convert.ToString(checklist["end_date"]), out var end) && now.Date > end.Date) return "O período permitido para execução terminou.";
            var weekdays = (Convert.ToString(checklist["allowed_weekdays"]) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Entries are DayOfWeek numbers, where Sunday is 0. For example, "1,2,3,4,5" allows
            // Monday to Friday. An empty list allows every day.
            if (weekdays.Length > 0 && !weekdays.Contains(((int)now.DayOfWeek).ToString())) return "Este checklist não está disponível neste dia da semana.";
            // The window bounds are compared with the current time of day. Each bound is enforced
            // only when it parses.
            if (TimeSpan.TryParse(Convert.ToString(checklist["window_start"]), out var winStart) && now.TimeOfDay < winStart) return $"Disponível hoje a partir de {winStart:hh\\:mm}.";
            if (TimeSpan.TryParse(Convert.ToString(checklist["window_end"]), out var winEnd) && now.TimeOfDay > winEnd) return $"A janela de execução terminou às {winEnd:hh\\:mm}.";
            var id = Convert.ToInt64(checklist["id"]); var today = now.ToString("yyyy-MM-dd");
            var maxDay = Convert.ToInt32(checklist["max_per_day"] ?? 0); var maxUser = Convert.ToInt32(checklist["max_per_user_day"] ?? 0);
            // A limit of 0 means unlimited. Counts cover executions whose started_at falls on
            // today's date (yyyy-MM-dd), first for everyone and then for this user.
            if (maxDay > 0 && Convert.ToInt32(ExecuteScalar(connection, "SELECT COUNT(*) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND date(started_at)=@day", ("@tenant", Empresa), ("@id", id), ("@day", today))) >= maxDay) return $"Limite de {maxDay} execução(ões) por dia atingido.";
            if (maxUser > 0 && Convert.ToInt32(ExecuteScalar(connection, "SELECT COUNT(*) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user AND date(started_at)=@day", ("@tenant", Empresa), ("@id", id), ("@user", user), ("@day", today))) >= maxUser) return $"Seu limite de {maxUser} execução(ões) por dia foi atingido.";
            var interval = Convert.ToInt32(checklist["min_interval_minutes"] ?? 0);
            if (interval > 0)
            {
                var lastValue = Convert.ToString(ExecuteScalar(connection, "SELECT MAX(started_at) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user", ("@tenant", Empresa), ("@id", id), ("@user", user)));
                // For example, a last start at 10:00 with a 30-minute interval blocks the user
                // until 10:30, and that time is shown in the message.
                if (DateTime.TryParse(lastValue, out var last) && now < last.AddMinutes(interval)) return $"Próxima execução disponível em {last.AddMinutes(interval):dd/MM/yyyy HH:mm}.";
            }
            return null;
        }
        /// <summary>
        /// Returns null when no start location is required or the device is within the allowed
        /// radius. Otherwise it returns a message.
        /// </summary>
        private static string ValidateStartLocation(Dictionary<string, object> checklist, StartExecutionInput input)
        {
            if (Convert.ToInt32(checklist.GetValueOrDefault("require_start_location") ?? 0) == 0) return null;
            if (!input.Latitude.HasValue || !input.Longitude.HasValue) return "Permita o acesso à localização para iniciar este checklist.";
            if (!double.TryParse(Convert.ToString(checklist.GetValueOrDefault("location_latitude")), NumberStyles.Float, CultureInfo.InvariantCulture, out var refLat) || !double.TryParse(Convert.ToString(checklist.GetValueOrDefault("location_longitude")), NumberStyles.Float, CultureInfo.InvariantCulture, out var refLon)) return "A localização de referência deste checklist ainda não foi configurada.";
            // A missing or non-positive radius falls back to 500 metres.
            var radius = Convert.ToDouble(checklist.GetValueOrDefault("location_radius_meters") ?? 500, CultureInfo.InvariantCulture); if (radius <= 0) radius = 500;
            double Rad(double value) => value * Math.PI / 180;
            var dLat = Rad(input.Latitude.Value - refLat); var dLon = Rad(input.Longitude.Value - refLon);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(refLat)) * Math.Cos(Rad(input.Latitude.Value)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Haversine great-circle distance using an Earth radius of 6,371,000 m. For example, a
            // difference of 0.001° in latitude is about 111 m.
            var distance = 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return distance <= radius ? null : $"Você está a {Math.Round(distance)} m do local permitido. A execução deve começar dentro do raio de {Math.Round(radius)} m.";
        }
    }
}
