/*
 * Serves JSON endpoints for adherence tracking, nonconformities, corrective actions, user
 * preferences and proactive feedback, each opening its own SQLite connection for the request. The
 * adherence reads first run SyncExpected, which turns schedule slots into per-subject rows of
 * mc_expected_executions with a derived status. BuildPeople then groups those rows into per-person
 * counters, an adherence rate and a current miss streak. Most queries filter on the tenant
 * (Empresa) and module (Modulo) taken from the context, the session or the query string. Creating
 * an action runs in a transaction that inserts the action, logs an event and starts workflow
 * triggers before committing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers;

[Route("MyCheckList/api/operations")]
public sealed class MyCheckListOperationsController : MyCheckListModuleController
{
    /// <summary>
    /// Tenant key: the context value wins, then the session value, and an empty string when both
    /// are null.
    /// </summary>
    string Empresa => ContextManager.GetValue("lempresa") ?? (string)Session("lempresa") ?? "";
    /// <summary>
    /// Current user: context, then session, then the authenticated identity name, and finally an
    /// empty string, which then matches only rows stored with an empty user.
    /// </summary>
    string Usuario => ContextManager.GetValue("login") ?? (string)Session("login") ?? User?.Identity?.Name ?? "";
    /// <summary>
    /// Module comes from the context, or else the raw "modulo" query-string value, which is an
    /// empty string when absent.
    /// </summary>
    string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
    bool IsAdmin => MyCheckCanManageApplication;
    /// <summary>
    /// Opens a fresh connection to the path from fmychecklistpath() and runs
    /// MyCheckListAdvancedSchema.Ensure on it before any query. The caller owns the connection and
    /// disposes it with using.
    /// </summary>
    SqliteConnection Open() { var c = new SqliteConnection("Data Source=" + fmychecklistpath()); c.Open(); MyCheckListAdvancedSchema.Ensure(c); return c; }

    /// <summary>
    /// Dashboard summary: counts people on track versus needing attention, builds up to three
    /// insights and stores them as proactive candidates before returning.
    /// </summary>
    [HttpGet("adherence/summary")]
    public IActionResult AdherenceSummary(DateTime? start = null, DateTime? end = null)
    {
        if (!IsAdmin) return Forbid();
        // Syncing must come before BuildPeople, because BuildPeople reads only the stored expected
        // rows and their statuses.
        using var c = Open(); SyncExpected(c);
        // The window is whole days. Start is truncated to midnight (default 30 days back), and end
        // is pushed to the last tick of its day, so an end of any day at 09:00 becomes
        // 23:59:59.9999999 of that day.
        var s = (start ?? DateTime.Today.AddDays(-30)).Date; var e = (end ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
        var people = BuildPeople(c, s, e);
        // A person is on track only when they have no open-overdue and no missed slots. Late
        // completions do not count against them.
        var onTrack = people.Count(x => Convert.ToInt32(x["openOverdueCount"]) + Convert.ToInt32(x["missedCount"]) == 0);
        var attention = people.Count - onTrack;
        var insights = new List<object>();
        // People come sorted by streak descending, so the Take(3) keeps the three longest current
        // miss streaks. The fingerprint includes the streak length, so the same person with a
        // longer streak yields a new fingerprint.
        foreach (var p in people.Where(x => Convert.ToInt32(x["currentMissStreak"]) > 0).OrderByDescending(x => Convert.ToInt32(x["currentMissStreak"])).Take(3))
            insights.Add(new { reasonCode = "USER_CONSECUTIVE_MISSES", priority = 1, title = $"{p["person"]} exige atenção", description = $"{p["currentMissStreak"]} execução(ões) programada(s) consecutiva(s) não concluída(s).", target = Convert.ToString(p["person"]), fingerprint = $"USER_CONSECUTIVE_MISSES:{p["person"]}:{p["currentMissStreak"]}" });
        // The fallback insight is added only when nobody has a streak. Its fingerprint embeds the
        // end day and the counts, so it changes whenever the day or the on-track ratio changes.
        if (insights.Count == 0) insights.Add(new { reasonCode = "ALL_TEAM_ON_TRACK", priority = 7, title = "Operação em dia", description = people.Count == 0 ? "Ainda não há execuções programadas no período." : $"{onTrack}/{people.Count} responsável(is) estão em dia com as execuções previstas.", target = "", fingerprint = $"ALL_TEAM_ON_TRACK:{e:yyyyMMdd}:{onTrack}:{people.Count}" });
        // Candidates are persisted before the response is built, so each call to the summary can
        // write to mc_proactive_candidates.
        PersistCandidates(c, insights);
        // hiddenInsights counts streak holders beyond the three shown. For example, 5 people with
        // streaks gives 2, and 2 people gives 0 through Math.Max. The people list is also cut to
        // the first three, which are the worst after BuildPeople's ordering.
        return Json(new { start = s, end = e, total = people.Count, needsAttention = attention, onTrack, topInsights = insights.Take(3), hiddenInsights = Math.Max(0, people.Count(x => Convert.ToInt32(x["currentMissStreak"]) > 0) - 3), people = people.Take(3) });
    }

    /// <summary>
    /// Team grid: builds the people list, optionally for one logical checklist, then applies the
    /// optional filters one after another and pages the result.
    /// </summary>
    [HttpGet("adherence/team")]
    public IActionResult AdherenceTeam(DateTime? start = null, DateTime? end = null, string? checklistLogicalId = null, string? user = null, string? status = null, bool onlyPending = false, double? below = null, int? minStreak = null, int page = 1, int pageSize = 50)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); SyncExpected(c);
        var s = (start ?? DateTime.Today.AddDays(-30)).Date; var e = (end ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
        var people = BuildPeople(c, s, e, checklistLogicalId);
        // User filter is a case-insensitive substring match on the person name. For example, "ana"
        // matches "Mariana".
        if (!string.IsNullOrWhiteSpace(user)) people = people.Where(x => (Convert.ToString(x["person"]) ?? "").Contains(user, StringComparison.OrdinalIgnoreCase)).ToList();
        if (onlyPending) people = people.Where(x => Convert.ToInt32(x["missedCount"]) + Convert.ToInt32(x["openOverdueCount"]) > 0).ToList();
        // below keeps only rates strictly under the threshold. A person with no expected slots has
        // a rate of 100, so below=100 excludes them.
        if (below is not null) people = people.Where(x => Convert.ToDouble(x["adherenceRate"]) < below.Value).ToList();
        if (minStreak is not null) people = people.Where(x => Convert.ToInt32(x["currentMissStreak"]) >= minStreak.Value).ToList();
        // status compares against the "situation" field, which BuildPeople sets to either
        // "pending" or "on_track".
        if (!string.IsNullOrWhiteSpace(status)) people = people.Where(x => string.Equals(Convert.ToString(x["situation"]), status, StringComparison.OrdinalIgnoreCase)).ToList();
        // total counts the filtered list before paging, so the client can compute the page count.
        var total = people.Count;
        // page is floored at 1 and pageSize is clamped to 1..200 only for Skip/Take. For example,
        // page 3 with size 50 skips 100 rows. The echoed page and pageSize are the raw request
        // values.
        return Json(new { start = s, end = e, total, page, pageSize, rows = people.Skip((Math.Max(1, page) - 1) * Math.Clamp(pageSize, 1, 200)).Take(Math.Clamp(pageSize, 1, 200)) });
    }

    /// <summary>
    /// Person drill-down: their expected slots in the window, their summary row, the
    /// nonconformities found in their executions and the related actions.
    /// </summary>
    [HttpGet("adherence/person/{person}")]
    public IActionResult AdherencePerson(string person, DateTime? start = null, DateTime? end = null, string? checklistLogicalId = null)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open(); SyncExpected(c);
        var s = (start ?? DateTime.Today.AddDays(-30)).Date; var e = (end ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
        // Rows are matched on subject_value equal to the route value as given, so pool subjects,
        // stored as comma-joined names, are reached only by passing that whole string. An empty
        // @logical disables the checklist filter.
        var rows = Rows(c, "SELECT x.*,c.name checklist_name,c.version FROM mc_expected_executions x JOIN mc_checklists c ON c.id=x.checklist_version_id WHERE x.tenant=@tenant AND x.module=@module AND x.subject_value=@person AND datetime(x.available_from)>=datetime(@start) AND datetime(x.available_from)<=datetime(@end) AND (@logical='' OR x.checklist_logical_id=@logical) ORDER BY x.available_from DESC", ("@tenant", Empresa), ("@module", Modulo), ("@person", person), ("@start", s.ToString("s")), ("@end", e.ToString("s")), ("@logical", checklistLogicalId ?? ""));
        // The summary reuses BuildPeople over the whole window and picks the matching person
        // case-insensitively. It is null when no row matches.
        var summary = BuildPeople(c, s, e, checklistLogicalId).FirstOrDefault(x => string.Equals(Convert.ToString(x["person"]), person, StringComparison.OrdinalIgnoreCase));
        // Only slots already linked to an execution contribute ids. Slots with no execution have a
        // null execution_id and are skipped.
        var ids = rows.Where(x => x["execution_id"] is not null).Select(x => Convert.ToInt64(x["execution_id"])).ToList();
        // The IN list is built from the long ids, and the query is skipped when there are none,
        // because an empty IN list would not be valid here.
        var ncs = ids.Count == 0 ? new List<Dictionary<string, object?>>() : Rows(c, "SELECT a.id,a.execution_id,q.label,a.value,a.notes,a.answered_at FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id WHERE a.is_nonconformity=1 AND a.execution_id IN (" + string.Join(',', ids) + ") ORDER BY a.id DESC");
        // Actions are included when assigned to the person or tied to any execution linked from
        // their expected slots in this tenant and module, without the date window.
        var actions = Rows(c, "SELECT * FROM mc_actions WHERE tenant=@tenant AND module=@module AND (assigned_user=@person OR execution_id IN (SELECT execution_id FROM mc_expected_executions WHERE tenant=@tenant AND module=@module AND subject_value=@person)) ORDER BY due_at", ("@tenant", Empresa), ("@module", Modulo), ("@person", person));
        return Json(new { summary, executions = rows, nonconformities = ncs, actions });
    }

    public sealed record ExcuseInput(string Reason);
    /// <summary>
    /// Marks one expected slot as excused with a trimmed reason. BuildPeople then leaves excused
    /// slots out of the rate and the streak.
    /// </summary>
    [HttpPost("adherence/slots/{id:long}/excuse")]
    public IActionResult ExcuseSlot(long id, [FromBody] ExcuseInput input)
    {
        if (!IsAdmin) return Forbid();
        if (string.IsNullOrWhiteSpace(input.Reason)) return BadRequest(new { error = "Informe a justificativa." });
        using var c = Open();
        // Only slots still in missed, open_overdue or available can be excused. Any other status,
        // an unknown id, or a slot in another tenant or module updates zero rows.
        var updated = Exec(c, "UPDATE mc_expected_executions SET status='excused',excused_reason=@reason,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status IN('missed','open_overdue','available')", ("@reason", input.Reason.Trim()), ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
        return updated == 0 ? BadRequest(new { error = "Slot não pode ser dispensado." }) : Json(new { ok = true });
    }

    /// <summary>
    /// Lists every version linked to a logical checklist through previous_id, with question and
    /// execution counts per version, newest version first.
    /// </summary>
    [HttpGet("checklists/{logicalId}/versions")]
    public IActionResult Versions(string logicalId)
    {
        using var c = Open();
        // The recursive CTE seeds with the rows for the logical id, walks backward through
        // previous_id, and walks forward to rows whose previous_id is already in the chain. UNION
        // drops duplicate ids, so the walk stops once no new id appears.
        var rows = Rows(c, @"WITH RECURSIVE chain(id) AS (
            SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND logical_id=@logical
            UNION SELECT c.previous_id FROM mc_checklists c JOIN chain x ON x.id=c.id WHERE c.previous_id IS NOT NULL
            UNION SELECT c.id FROM mc_checklists c JOIN chain x ON c.previous_id=x.id WHERE c.tenant=@tenant AND c.module=@module
        )
        SELECT c.id,c.logical_id,c.name,c.version,c.status,c.created_at,c.published_at,c.previous_id,COUNT(DISTINCT q.id) question_count,COUNT(DISTINCT e.id) execution_count
        FROM mc_checklists c LEFT JOIN mc_questions q ON q.checklist_id=c.id LEFT JOIN mc_executions e ON e.checklist_id=c.id
        WHERE c.tenant=@tenant AND c.module=@module AND c.id IN(SELECT id FROM chain)
        GROUP BY c.id ORDER BY c.version DESC", ("@tenant", Empresa), ("@module", Modulo), ("@logical", logicalId));
        return Json(rows);
    }

    /// <summary>
    /// Body for a manually created action. Zero ids mean "not linked" and are stored as NULL.
    /// </summary>
    public sealed record ActionInput(long ExecutionId, long AnswerId, long WorkflowInstanceId, string Title, string Description, string Priority, string AssignedUser, string AssignedGroup, DateTime? DueAt, string? Origin, string? Severity, int SlaMinutes, string? EvidenceRefsJson);

    /// <summary>
    /// Pages answers flagged as nonconformities in the window, optionally for one execution, with
    /// the AI and final compliance fields.
    /// </summary>
    [HttpGet("nonconformities")]
    public IActionResult Nonconformities(DateTime? start = null, DateTime? end = null, long? executionId = null, int page = 1, int pageSize = 50)
    {
        if (!IsAdmin) return Forbid();
        using var c = Open();
        var s = (start ?? DateTime.Today.AddDays(-30)).Date;
        var e = (end ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
        var p = Math.Max(1, page);
        var size = Math.Clamp(pageSize, 1, 200);
        // The same argument array serves both the count query and the page query. The count query
        // simply ignores @limit and @offset. An executionId of 0 switches the execution filter
        // off.
        var args = new[] { ("@tenant", (object)Empresa), ("@module", Modulo), ("@start", s.ToString("s")), ("@end", e.ToString("s")), ("@execution", executionId ?? 0L), ("@limit", size), ("@offset", (p - 1) * size) };
        // Each answer is dated by answered_at, falling back to the execution's completed_at and
        // then started_at. The tenant comes from the execution and the module from the checklist.
        const string where = "e.tenant=@tenant AND c.module=@module AND a.is_nonconformity=1 AND datetime(COALESCE(a.answered_at,e.completed_at,e.started_at)) BETWEEN datetime(@start) AND datetime(@end) AND (@execution=0 OR e.id=@execution)";
        // total is counted with the same WHERE clause as the page, so it stays consistent with the
        // rows returned.
        var total = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists c ON c.id=e.checklist_id WHERE " + where, args));
        var rows = Rows(c, "SELECT a.id,a.execution_id,a.value,a.notes,a.answered_at,a.evidence_id,a.ai_suggested_compliance,a.ai_confidence,a.ai_short_reason,a.final_compliance,q.label,q.field_key,c.name checklist_name,c.logical_id,c.version,e.executor,e.completed_at FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists c ON c.id=e.checklist_id WHERE " + where + " ORDER BY a.id DESC LIMIT @limit OFFSET @offset", args);
        return Json(new { total, page = p, pageSize = size, start = s, end = e, rows });
    }

    /// <summary>
    /// Lists actions with an overdue flag and a comment count. Admins see the whole module. Other
    /// users see only actions assigned to them or left unassigned.
    /// </summary>
    [HttpGet("actions")]
    public IActionResult Actions(string? status = null, string? priority = null, string? assignedUser = null)
    {
        using var c = Open();
        // An action is overdue when it is not completed or closed, has a non-empty due_at, and
        // that due time is before the current time as SQLite computes it. The LEFT JOINs keep
        // actions that have no execution or answer.
        var sql = @"SELECT a.*,ch.name checklist_name,e.executor,q.label answer_label,
            CASE WHEN a.status NOT IN('completed','closed') AND a.due_at<>'' AND datetime(a.due_at)<datetime('now') THEN 1 ELSE 0 END overdue,
            (SELECT COUNT(*) FROM mc_action_comments x WHERE x.action_id=a.id) comment_count
            FROM mc_actions a LEFT JOIN mc_executions e ON e.id=a.execution_id LEFT JOIN mc_checklists ch ON ch.id=e.checklist_id LEFT JOIN mc_answers an ON an.id=a.answer_id LEFT JOIN mc_questions q ON q.id=an.question_id
            WHERE a.tenant=@tenant AND a.module=@module";
        var args = new List<(string, object)> { ("@tenant", Empresa), ("@module", Modulo) };
        if (!IsAdmin) { sql += " AND (lower(a.assigned_user)=lower(@user) OR trim(COALESCE(a.assigned_user,''))='')"; args.Add(("@user", Usuario)); }
        if (!string.IsNullOrWhiteSpace(status)) { sql += " AND a.status=@status"; args.Add(("@status", status)); }
        if (!string.IsNullOrWhiteSpace(priority)) { sql += " AND a.priority=@priority"; args.Add(("@priority", priority)); }
        // The assignedUser filter applies only to admins. For other users it is ignored, because
        // the visibility clause above already restricts them.
        if (IsAdmin && !string.IsNullOrWhiteSpace(assignedUser)) { sql += " AND lower(a.assigned_user)=lower(@assigned)"; args.Add(("@assigned", assignedUser)); }
        // Sort order: overdue first, then priority ranked critical, high, medium, then anything
        // else, then the earliest due_at. An empty due_at sorts before any date.
        sql += " ORDER BY overdue DESC,CASE a.priority WHEN 'critical' THEN 0 WHEN 'high' THEN 1 WHEN 'medium' THEN 2 ELSE 3 END,a.due_at";
        return Json(Rows(c, sql, args.ToArray()));
    }

    /// <summary>
    /// Admin-only manual creation. Defaults: priority "medium", origin "manual", evidence "[]". The
    /// SLA is floored at 0, and a missing due date is stored as an empty string.
    /// </summary>
    [HttpPost("actions")]
    public IActionResult SaveAction([FromBody] ActionInput input)
    {
        if (!IsAdmin) return Forbid();
        if (string.IsNullOrWhiteSpace(input.Title)) return BadRequest(new { error = "Informe o título da ação." });
        // The action insert, its "created" event and the workflow triggers share one transaction.
        // If anything throws before Commit, disposing tx rolls all of them back.
        using var c = Open(); using var tx = c.BeginTransaction();
        var id = Insert(c, "INSERT INTO mc_actions(tenant,module,execution_id,answer_id,workflow_instance_id,title,description,status,priority,assigned_user,assigned_group,due_at,origin,severity,sla_minutes,evidence_refs_json,created_by,created_at,updated_at) VALUES(@tenant,@module,@execution,@answer,@workflow,@title,@description,'open',@priority,@user,@group,@due,@origin,@severity,@sla,@evidence,@actor,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
            ("@tenant", Empresa), ("@module", Modulo), ("@execution", input.ExecutionId == 0 ? null : (object)input.ExecutionId), ("@answer", input.AnswerId == 0 ? null : (object)input.AnswerId), ("@workflow", input.WorkflowInstanceId == 0 ? null : (object)input.WorkflowInstanceId), ("@title", input.Title.Trim()), ("@description", input.Description ?? ""), ("@priority", input.Priority ?? "medium"), ("@user", input.AssignedUser ?? ""), ("@group", input.AssignedGroup ?? ""), ("@due", input.DueAt?.ToString("s") ?? ""), ("@origin", input.Origin ?? "manual"), ("@severity", input.Severity ?? ""), ("@sla", Math.Max(0, input.SlaMinutes)), ("@evidence", input.EvidenceRefsJson ?? "[]"), ("@actor", Usuario));
        Exec(c, "INSERT INTO mc_action_events(tenant,action_id,event_type,actor,event_at,payload_json) VALUES(@tenant,@id,'created',@actor,CURRENT_TIMESTAMP,'{}')", ("@tenant", Empresa), ("@id", id), ("@actor", Usuario));
        // Triggers run on the same connection inside the open transaction, after the action row
        // and its event exist.
        MyCheckListWorkflowEngine.StartActionTriggers(c, Empresa, Modulo, id, Usuario);
        tx.Commit();
        return Json(new { ok = true, id });
    }

    public sealed record ExecutionActionInput(long ExecutionId, long AnswerId, string Title, string Description, string Priority, DateTime? DueAt);

    /// <summary>
    /// Creates an action from one nonconformity answer. It is allowed for admins, and otherwise
    /// only for the user who executed that checklist.
    /// </summary>
    [HttpPost("actions/from-execution")]
    public IActionResult CreateActionFromExecution([FromBody] ExecutionActionInput input)
    {
        using var c = Open();
        // The lookup proves that the answer belongs to the given execution, is flagged as a
        // nonconformity, and sits in this tenant and module. Without it, any ids could be linked.
        var nonconformity = Row(c, @"SELECT a.id answer_id,a.execution_id,a.value,a.notes,q.label,e.executor
            FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id
            WHERE a.id=@answer AND a.execution_id=@execution AND a.is_nonconformity=1 AND e.tenant=@tenant AND ch.module=@module",
            ("@answer", input.AnswerId), ("@execution", input.ExecutionId), ("@tenant", Empresa), ("@module", Modulo));
        // A missing or mismatched answer returns 404 before any transaction is opened.
        if (nonconformity is null) return NotFound(new { error = "Não conformidade não encontrada." });
        if (!IsAdmin && !string.Equals(Convert.ToString(nonconformity["executor"]), Usuario, StringComparison.OrdinalIgnoreCase)) return Forbid();
        using var tx = c.BeginTransaction();
        // A blank title or description is replaced with text built from the question label, the
        // answer value and its notes.
        var title = string.IsNullOrWhiteSpace(input.Title) ? $"Tratar não conformidade: {nonconformity["label"]}" : input.Title.Trim();
        var description = string.IsNullOrWhiteSpace(input.Description) ? $"Resposta: {nonconformity["value"]}. Observação: {nonconformity["notes"]}" : input.Description.Trim();
        // The action is always assigned to the calling user and marked with origin
        // "execution_completion", whatever is in the body.
        var id = Insert(c, @"INSERT INTO mc_actions(tenant,module,execution_id,answer_id,title,description,status,priority,assigned_user,due_at,origin,created_by,created_at,updated_at)
            VALUES(@tenant,@module,@execution,@answer,@title,@description,'open',@priority,@user,@due,'execution_completion',@actor,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
            ("@tenant", Empresa), ("@module", Modulo), ("@execution", input.ExecutionId), ("@answer", input.AnswerId), ("@title", title), ("@description", description), ("@priority", input.Priority ?? "medium"), ("@user", Usuario), ("@due", input.DueAt?.ToString("s") ?? ""), ("@actor", Usuario));
        Exec(c, "INSERT INTO mc_action_events(tenant,action_id,event_type,actor,event_at,payload_json) VALUES(@tenant,@id,'created_from_execution',@actor,CURRENT_TIMESTAMP,'{}')", ("@tenant", Empresa), ("@id", id), ("@actor", Usuario));
        MyCheckListWorkflowEngine.StartActionTriggers(c, Empresa, Modulo, id, Usuario);
        tx.Commit();
        return Json(new { ok = true, id });
    }

    public sealed record ActionStatusInput(string Status, string? Notes);

    /// <summary>
    /// Moves an action to one of four statuses. Non-admins can change only actions assigned to
    /// them.
    /// </summary>
    [HttpPost("actions/{id:long}/status")]
    public IActionResult UpdateActionStatus(long id, [FromBody] ActionStatusInput input)
    {
        var allowed = new HashSet<string>(new[] { "open", "in_progress", "completed", "closed" }, StringComparer.OrdinalIgnoreCase);
        // The whitelist check ignores case, but the status is stored exactly as sent.
        if (!allowed.Contains(input.Status ?? "")) return BadRequest(new { error = "Status de ação inválido." });
        using var c = Open(); using var tx = c.BeginTransaction();
        // completed_at is set only on a move to completed or closed, and otherwise keeps its old
        // value. The @admin flag lets admins bypass the assignee match.
        var updated = Exec(c, "UPDATE mc_actions SET status=@status,completed_at=CASE WHEN @status IN('completed','closed') THEN CURRENT_TIMESTAMP ELSE completed_at END,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND (@admin=1 OR lower(assigned_user)=lower(@user))",
            ("@status", input.Status), ("@id", id), ("@tenant", Empresa), ("@module", Modulo), ("@admin", IsAdmin ? 1 : 0), ("@user", Usuario));
        // Zero affected rows means the action is missing, in another scope, or not the caller's.
        // Returning here disposes the uncommitted transaction.
        if (updated == 0) return NotFound();
        // Logs a "status_<status>" event whose payload holds the notes, which serialize as null
        // when absent.
        Exec(c, "INSERT INTO mc_action_events(tenant,action_id,event_type,actor,event_at,payload_json) VALUES(@tenant,@id,@event,@actor,CURRENT_TIMESTAMP,@payload)", ("@tenant", Empresa), ("@id", id), ("@event", "status_" + input.Status), ("@actor", Usuario), ("@payload", JsonSerializer.Serialize(new { notes = input.Notes })));
        tx.Commit();
        return Json(new { ok = true });
    }

    /// <summary>
    /// Returns one action with its comments and events, both ordered by id, which is insertion
    /// order.
    /// </summary>
    [HttpGet("actions/{id:long}")]
    public IActionResult ActionDetail(long id)
    {
        using var c = Open();
        var action = Row(c, "SELECT * FROM mc_actions WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
        if (action is null) return NotFound();
        var comments = Rows(c, "SELECT * FROM mc_action_comments WHERE action_id=@id AND tenant=@tenant ORDER BY id", ("@id", id), ("@tenant", Empresa));
        var events = Rows(c, "SELECT * FROM mc_action_events WHERE action_id=@id AND tenant=@tenant ORDER BY id", ("@id", id), ("@tenant", Empresa));
        return Json(new { action, comments, events });
    }

    public sealed record ActionCommentInput(string Comment);

    /// <summary>
    /// Appends a trimmed comment by the current user after confirming that the action exists in
    /// this tenant and module.
    /// </summary>
    [HttpPost("actions/{id:long}/comments")]
    public IActionResult AddActionComment(long id, [FromBody] ActionCommentInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Comment)) return BadRequest(new { error = "Informe o comentário." });
        using var c = Open();
        if (Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_actions WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo))) == 0) return NotFound();
        Exec(c, "INSERT INTO mc_action_comments(tenant,action_id,author,comment,created_at) VALUES(@tenant,@id,@author,@comment,CURRENT_TIMESTAMP)", ("@tenant", Empresa), ("@id", id), ("@author", Usuario), ("@comment", input.Comment.Trim()));
        return Json(new { ok = true });
    }

    public sealed record PreferenceInput(string? Value);

    /// <summary>
    /// Upserts one preference per tenant, module, user and key. A repeated save replaces the value
    /// and its timestamp, and a null value is stored as an empty string.
    /// </summary>
    [HttpPost("preferences/{key}")]
    public IActionResult SavePreference(string key, [FromBody] PreferenceInput input)
    {
        using var c = Open();
        Exec(c, "INSERT INTO mc_user_preferences(tenant,module,user_id,preference_key,preference_value,updated_at) VALUES(@tenant,@module,@user,@key,@value,CURRENT_TIMESTAMP) ON CONFLICT(tenant,module,user_id,preference_key) DO UPDATE SET preference_value=excluded.preference_value,updated_at=excluded.updated_at", ("@tenant", Empresa), ("@module", Modulo), ("@user", Usuario), ("@key", key), ("@value", input.Value ?? ""));
        return Json(new { ok = true });
    }

    public sealed record ProactiveFeedbackInput(string Action);
    /// <summary>
    /// Records feedback on a stored proactive candidate, looked up by fingerprint within the tenant
    /// and module.
    /// </summary>
    [HttpPost("proactive/{fingerprint}/feedback")]
    public IActionResult ProactiveFeedback(string fingerprint, [FromBody] ProactiveFeedbackInput input)
    {
        using var c = Open();
        var candidate = Row(c, "SELECT id FROM mc_proactive_candidates WHERE tenant=@tenant AND module=@module AND fingerprint=@fingerprint", ("@tenant", Empresa), ("@module", Modulo), ("@fingerprint", fingerprint));
        if (candidate is null) return NotFound();
        // Only the "dismiss" action, matched case-insensitively, changes the candidate's status.
        // Other actions are only logged as exposures.
        if (string.Equals(input.Action, "dismiss", StringComparison.OrdinalIgnoreCase)) Exec(c, "UPDATE mc_proactive_candidates SET status='dismissed',updated_at=CURRENT_TIMESTAMP WHERE id=@id", ("@id", candidate["id"]));
        // Every call adds an exposure row. dismissed_at is the local time in sortable format for a
        // dismiss, and NULL otherwise.
        Exec(c, "INSERT INTO mc_proactive_exposures(tenant,candidate_id,user_id,shown_at,dismissed_at,feedback,fingerprint) VALUES(@tenant,@candidate,@user,CURRENT_TIMESTAMP,@dismissed,@feedback,@fingerprint)", ("@tenant", Empresa), ("@candidate", candidate["id"]), ("@user", Usuario), ("@dismissed", string.Equals(input.Action, "dismiss", StringComparison.OrdinalIgnoreCase) ? DateTime.Now.ToString("s") : null), ("@feedback", input.Action ?? ""), ("@fingerprint", fingerprint));
        return Json(new { ok = true });
    }

    /// <summary>
    /// Rebuilds mc_expected_executions from the schedule slots of this tenant and module. It runs
    /// on every adherence read.
    /// </summary>
    void SyncExpected(SqliteConnection c)
    {
        // A single "now" is captured before the loop, so every slot in one sync is judged against
        // the same instant.
        var now = DateTime.Now;
        var slots = Rows(c, "SELECT s.*,ch.logical_id,ch.module,ch.assignment_mode,ch.assigned_users,ch.assigned_groups FROM mc_schedule_slots s JOIN mc_checklists ch ON ch.id=s.checklist_id WHERE s.tenant=@tenant AND ch.module=@module", ("@tenant", Empresa), ("@module", Modulo));
        foreach (var slot in slots)
        {
            var mode = Convert.ToString(slot["assignment_mode"]) ?? "any";
            // Users come from both the single and the list columns, split on comma or semicolon,
            // and are de-duplicated case-insensitively.
            var users = Split(Convert.ToString(slot["assigned_user"])).Concat(Split(Convert.ToString(slot["assigned_users"]))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var groups = Split(Convert.ToString(slot["assigned_group"])).Concat(Split(Convert.ToString(slot["assigned_groups"]))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var subjects = new List<(string Type, string Value)>();
            // In "each" mode every user gets a separate slot. In any other mode all users share
            // one subject: "user" when there is one name, otherwise a "pool" whose value is the
            // sorted comma-joined names, for example "ana,bruno".
            if (mode == "each") subjects.AddRange(users.Select(x => ("user", x)));
            else if (users.Count > 0) subjects.Add((users.Count == 1 ? "user" : "pool", string.Join(',', users.OrderBy(x => x))));
            // Groups are used only when no user subject was produced, and each group gets its own
            // subject. With no users and no groups, one "unassigned" subject is created.
            if (subjects.Count == 0) subjects.AddRange(groups.Select(x => ("group", x)));
            if (subjects.Count == 0) subjects.Add(("unassigned", "Sem responsável"));
            foreach (var subject in subjects)
            {
                var found = FindExecution(c, slot, subject);
                var due = Parse(slot["due_at"]); var grace = Parse(slot["grace_until"]);
                var status = found is null ? null : Convert.ToString(found["status"]);
                // With an execution: completed by the due time gives completed_on_time, completed
                // after it gives completed_late, and unfinished gives open_overdue past due or
                // in_progress before it. Without one: before available_from gives future, up to
                // due gives available, up to grace gives open_overdue, and after grace gives
                // missed.
                var st = found is not null ? (status == "completed" ? (Parse(found["completed_at"]) <= due ? "completed_on_time" : "completed_late") : (now > due ? "open_overdue" : "in_progress")) : (now < Parse(slot["available_from"]) ? "future" : now <= due ? "available" : now <= grace ? "open_overdue" : "missed");
                // The upsert key is tenant, module, slot key and subject. On conflict only status,
                // execution_id and completed_at are refreshed, and the stored schedule times and
                // mode are left unchanged.
                Exec(c, "INSERT INTO mc_expected_executions(tenant,module,checklist_logical_id,checklist_version_id,source_slot_id,slot_key,subject_type,subject_value,assignment_mode,available_from,due_at,grace_until,status,execution_id,completed_at,created_at,updated_at) VALUES(@tenant,@module,@logical,@version,@source,@key,@type,@value,@mode,@available,@due,@grace,@status,@execution,@completed,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP) ON CONFLICT(tenant,module,slot_key,subject_type,subject_value) DO UPDATE SET status=excluded.status,execution_id=excluded.execution_id,completed_at=excluded.completed_at,updated_at=CURRENT_TIMESTAMP",
                    ("@tenant", Empresa), ("@module", Modulo), ("@logical", slot["logical_id"]), ("@version", slot["checklist_id"]), ("@source", slot["id"]), ("@key", slot["slot_key"]), ("@type", subject.Type), ("@value", subject.Value), ("@mode", mode), ("@available", slot["available_from"]), ("@due", slot["due_at"]), ("@grace", slot["grace_until"]), ("@status", st), ("@execution", found?["id"]), ("@completed", found?["completed_at"]));
            }
        }
    }

    /// <summary>
    /// Finds the execution that satisfies a slot for one subject. A slot with a linked execution_id
    /// uses that row directly.
    /// </summary>
    Dictionary<string, object?>? FindExecution(SqliteConnection c, Dictionary<string, object?> slot, (string Type, string Value) subject)
    {
        if (slot["execution_id"] is not null)
            return Row(c, "SELECT * FROM mc_executions WHERE id=@id AND tenant=@tenant", ("@id", slot["execution_id"]), ("@tenant", Empresa));
        // Otherwise it searches executions of the same checklist version started between
        // available_from and grace_until, inclusive.
        var sql = "SELECT * FROM mc_executions WHERE tenant=@tenant AND checklist_id=@checklist AND datetime(started_at)>=datetime(@available) AND datetime(started_at)<=datetime(@grace)";
        var args = new List<(string, object?)> { ("@tenant", Empresa), ("@checklist", slot["checklist_id"]), ("@available", slot["available_from"]), ("@grace", slot["grace_until"]) };
        // A user subject matches the executor case-insensitively. A pool matches any of its names
        // through generated @u0, @u1… parameters. Group and unassigned subjects add no executor
        // filter.
        if (subject.Type == "user") { sql += " AND lower(executor)=lower(@user)"; args.Add(("@user", subject.Value)); }
        else if (subject.Type == "pool") { var users = Split(subject.Value); if (users.Count > 0) { var names = users.Select((_, i) => $"@u{i}").ToList(); sql += " AND lower(executor) IN (" + string.Join(',', names) + ")"; for (var i = 0; i < users.Count; i++) args.Add((names[i], users[i].ToLowerInvariant())); } }
        // A completed execution is preferred over an unfinished one, and among equals the lowest
        // id wins.
        sql += " ORDER BY CASE WHEN status='completed' THEN 0 ELSE 1 END,id LIMIT 1";
        return Row(c, sql, args.ToArray());
    }

    /// <summary>
    /// Groups expected rows in the window by subject_value into per-person metric dictionaries.
    /// Worst streak comes first, then the lowest rate.
    /// </summary>
    List<Dictionary<string, object?>> BuildPeople(SqliteConnection c, DateTime start, DateTime end, string? logical = null)
    {
        var rows = Rows(c, "SELECT * FROM mc_expected_executions WHERE tenant=@tenant AND module=@module AND datetime(available_from)>=datetime(@start) AND datetime(available_from)<=datetime(@end) AND (@logical='' OR checklist_logical_id=@logical) ORDER BY subject_value,available_from DESC", ("@tenant", Empresa), ("@module", Modulo), ("@start", start.ToString("s")), ("@end", end.ToString("s")), ("@logical", logical ?? ""));
        return rows.GroupBy(x => Convert.ToString(x["subject_value"]) ?? "").Select(g =>
        {
            // Excused slots are dropped from every count except excusedCount, which is the
            // difference between the group size and this list.
            var real = g.Where(x => Convert.ToString(x["status"]) != "excused").ToList();
            var onTime = real.Count(x => Convert.ToString(x["status"]) == "completed_on_time");
            var late = real.Count(x => Convert.ToString(x["status"]) == "completed_late");
            var missed = real.Count(x => Convert.ToString(x["status"]) == "missed");
            var overdue = real.Count(x => Convert.ToString(x["status"]) == "open_overdue");
            // The streak walks from the newest slot: missed or open_overdue adds one, future or
            // available is skipped, and anything else stops the walk. For example, future, missed,
            // open_overdue, completed_on_time, missed gives 2.
            var streak = 0; foreach (var row in real.OrderByDescending(x => Convert.ToString(x["available_from"]))) { if (new[] { "missed", "open_overdue" }.Contains(Convert.ToString(row["status"]))) streak++; else if (!new[] { "future", "available" }.Contains(Convert.ToString(row["status"]))) break; }
            var expected = real.Count(x => Convert.ToString(x["status"]) != "future");
            // The rate counts late completions as done, over every non-future, non-excused slot.
            // For example, 3 on time and 1 late out of 6 gives 66.7. With no expected slots the
            // rate is 100.
            var rate = expected == 0 ? 100.0 : Math.Round(100.0 * (onTime + late) / expected, 1);
            // The "today" counters use the local date of due_at and completed_at. Unparseable
            // dates fall back to DateTime.MinValue and so never count as today.
            return new Dictionary<string,object?>{{"person",g.Key},{"expectedCount",expected},{"completedOnTimeCount",onTime},{"completedLateCount",late},{"missedCount",missed},{"openOverdueCount",overdue},{"excusedCount",g.Count()-real.Count},{"adherenceRate",rate},{"currentMissStreak",streak},{"lastCompletedAt",g.Where(x=>x["completed_at"]!=null).Select(x=>Convert.ToString(x["completed_at"])).OrderByDescending(x=>x).FirstOrDefault()},{"lastMissedAt",g.Where(x=>Convert.ToString(x["status"])=="missed").Select(x=>Convert.ToString(x["due_at"])).OrderByDescending(x=>x).FirstOrDefault()},{"dueTodayCount",g.Count(x=>Parse(x["due_at"]).Date==DateTime.Today)},{"completedTodayCount",g.Count(x=>x["completed_at"]!=null&&Parse(x["completed_at"]).Date==DateTime.Today)},{"remainingTodayCount",g.Count(x=>Parse(x["due_at"]).Date==DateTime.Today&&x["completed_at"]==null)},{"situation",missed+overdue>0?"pending":"on_track"}};
        }).OrderByDescending(x=>Convert.ToInt32(x["currentMissStreak"])).ThenBy(x=>Convert.ToDouble(x["adherenceRate"])).ToList();
    }

    /// <summary>
    /// Stores each insight as an active adherence candidate that expires one day after insertion,
    /// with an empty user_id and the full insight JSON as facts.
    /// </summary>
    void PersistCandidates(SqliteConnection c, IEnumerable<object> insights)
    {
        foreach (var i in insights)
        {
            // The anonymous insight is serialized and parsed back so its fields can be read by
            // name. This relies on the property names reasonCode, priority, target and fingerprint
            // exactly as declared.
            var json = JsonSerializer.Serialize(i);
            using var d = JsonDocument.Parse(json); var r = d.RootElement;
            // INSERT OR IGNORE skips any row that hits a constraint conflict instead of failing,
            // so repeated summaries do not raise on candidates already stored.
            Exec(c, "INSERT OR IGNORE INTO mc_proactive_candidates(tenant,module,user_id,reason_code,priority,target_type,target_id,facts_json,expires_at,fingerprint,status,created_at,updated_at) VALUES(@tenant,@module,'',@reason,@priority,'adherence',@target,@facts,datetime('now','+1 day'),@fingerprint,'active',CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)", ("@tenant", Empresa), ("@module", Modulo), ("@reason", r.GetProperty("reasonCode").GetString()), ("@priority", r.GetProperty("priority").GetInt32()), ("@target", r.GetProperty("target").GetString()), ("@facts", json), ("@fingerprint", r.GetProperty("fingerprint").GetString()));
        }
    }

    /// <summary>
    /// Splits on comma or semicolon, trimming entries and dropping empty ones. Null gives an empty
    /// list.
    /// </summary>
    static List<string> Split(string? value) => (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    /// <summary>
    /// Unparseable or null values become DateTime.MinValue, which sorts before any real date in the
    /// comparisons above.
    /// </summary>
    static DateTime Parse(object? value) => DateTime.TryParse(Convert.ToString(value), out var d) ? d : DateTime.MinValue;
    /// <summary>
    /// Returns the number of affected rows. Callers use 0 to mean "nothing matched".
    /// </summary>
    static int Exec(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteNonQuery(); }
    /// <summary>
    /// last_insert_rowid() is per connection, so the insert and this read must share the same
    /// connection.
    /// </summary>
    static long Insert(SqliteConnection c, string sql, params (string, object?)[] p) { Exec(c, sql, p); return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()")); }
    /// <summary>
    /// A null scalar becomes 0, so COUNT and rowid reads always convert to numbers.
    /// </summary>
    static object Scalar(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteScalar() ?? 0; }
    static Dictionary<string, object?>? Row(SqliteConnection c, string sql, params (string, object?)[] p) => Rows(c, sql, p).FirstOrDefault();
    /// <summary>
    /// Each row becomes a dictionary keyed by column name, with DBNull mapped to null. When two
    /// columns share a name, the later one overwrites the earlier.
    /// </summary>
    static List<Dictionary<string, object?>> Rows(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); var rows = new List<Dictionary<string, object?>>(); while (r.Read()) { var d = new Dictionary<string, object?>(); for (var i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); rows.Add(d); } return rows; }
    /// <summary>
    /// Null values are sent as DBNull.Value so they bind as SQL NULL.
    /// </summary>
    static void Add(SqliteCommand cmd, params (string, object?)[] p) { foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value); }
}
