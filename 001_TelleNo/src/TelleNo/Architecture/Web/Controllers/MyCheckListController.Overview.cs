/*
 * Serves the checklist module's JSON endpoints: a paged, period-filtered execution history, a
 * dashboard overview, a single checklist with its questions, and creation or editing of draft
 * checklists. Every query is scoped by the Empresa and Modulo values, and each action first checks
 * access, then calls EnsureDatabase and opens one connection for the request. Admins see all of
 * the module's data. Other users see only their own executions and the checklists or slots that
 * pass the assignment checks. Saving writes the checklist row, its settings, questions and
 * assignments in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public partial class MyCheckListController : MyCheckListModuleController
{
    /// <summary>
    /// Lists executions ten per page, together with metrics over the whole filtered set rather than
    /// just the current page.
    /// </summary>
    [HttpGet("api/executions")]
    public IActionResult Executions(string period = "30", int page = 1)
    {
        if (!HasApplicationAccess()) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        var now = DateTime.Now;
        // The default arm covers "30" and any unknown period, giving a window of 30 calendar days
        // that includes today (now.Date minus 29). "all" yields null, which disables the date
        // bound.
        DateTime? from = period switch
        {
            "today" => now.Date,
            "month" => new DateTime(now.Year, now.Month, 1),
            "year" => new DateTime(now.Year, 1, 1),
            "all" => null,
            _ => now.Date.AddDays(-29)
        };
        // The count, page and metrics queries all share this filter. @admin=1 skips the executor
        // match, which is case-insensitive through lower(). An empty @from turns the date test
        // off, and datetime() normalises the stored started_at text before the comparison.
        var filter = "e.tenant=@tenant AND ch.module=@module AND (@admin=1 OR lower(e.executor)=lower(@user)) AND (@from='' OR datetime(e.started_at)>=datetime(@from))";
        // The from bound is formatted with the sortable "s" pattern (no offset) so that SQLite's
        // datetime() can parse it. When from is null, the empty string takes the no-bound branch
        // of the filter.
        var parameters = new[] { ("@tenant", (object)Empresa), ("@module", Modulo), ("@admin", IsAdmin ? 1 : 0), ("@user", Usuario), ("@from", from?.ToString("s") ?? "") };
        var total = Convert.ToInt32(ExecuteScalar(conn, "SELECT COUNT(*) FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE " + filter, parameters));
        var pageSize = 10;
        // Gives at least one page even when nothing matches. For example, 0 rows gives 1 page and
        // 25 rows gives Ceiling(2.5) = 3 pages.
        var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        // An out-of-range page is pulled back into range. For example, page 9 with 3 pages becomes
        // page 3, and the offset becomes (3-1)*10 = 20.
        page = Math.Clamp(page, 1, totalPages);
        // The id tie-breaker keeps the order stable between pages when start times are equal. The
        // nonconformities column counts the flagged answers of each execution.
        var rows = Query(conn, @"SELECT e.id,e.checklist_id,ch.name checklist_name,e.status,e.score,e.started_at,e.completed_at,e.executor,ch.report_enabled,
          (SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nonconformities
          FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE " + filter + " ORDER BY datetime(e.started_at) DESC,e.id DESC LIMIT @limit OFFSET @offset",
          parameters.Concat(new[] { ("@limit", (object)pageSize), ("@offset", (object)((page - 1) * pageSize)) }).ToArray());
        // An aggregate without GROUP BY always returns one row, so First() has a row even when no
        // execution matches.
        var metrics = Query(conn, @"SELECT COUNT(*) executions,
          SUM(CASE WHEN e.status='completed' THEN 1 ELSE 0 END) completed,
          COALESCE(SUM((SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1)),0) nonconformities
          FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE " + filter, parameters).First();
        // from is returned as null for "all", so the caller can tell there was no lower bound.
        return Json(new { items = rows, total, page, pageSize, totalPages, period, from, metrics });
    }

    /// <summary>
    /// Builds the dashboard: the visible checklists, recent or pending executions, admin insights,
    /// metrics and schedule slots.
    /// </summary>
    [HttpGet("api/overview")]
    public IActionResult Overview()
    {
        if (!HasApplicationAccess()) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        // Runs before any query below, so the schedule slots read later reflect whatever it
        // changes.
        RefreshScheduleStates(conn);
        // Questions and executions are both left-joined, which multiplies the rows for each
        // checklist. The counts therefore use DISTINCT: 3 questions and 2 executions give 6 joined
        // rows but report 3 and 2. Deleted checklists are excluded, and the most recently
        // published or updated come first.
        var publishedRows = Query(conn, @"SELECT c.id,c.logical_id,c.name,c.description,c.status,c.version,c.ai_enabled,c.report_enabled,c.published_at,c.previous_id,c.access_mode,c.assigned_users,c.assigned_groups,c.assigned_profiles,
            c.execution_mode,c.schedule_type,c.max_per_day,c.max_per_user_day,c.start_date,c.end_date,c.allow_parallel_executions,c.overdue_minutes,c.require_start_location,c.location_latitude,c.location_longitude,c.location_radius_meters,
            COUNT(DISTINCT q.id) question_count,COUNT(DISTINCT e.id) execution_count,
            COUNT(DISTINCT CASE WHEN e.status='completed' THEN e.id END) completed_count,
            COUNT(DISTINCT CASE WHEN e.status='in_progress' THEN e.id END) in_progress_count
            FROM mc_checklists c LEFT JOIN mc_questions q ON q.checklist_id=c.id
            LEFT JOIN mc_executions e ON e.checklist_id=c.id AND e.tenant=c.tenant
            WHERE c.tenant=@tenant AND c.module=@module AND c.status<>'deleted' GROUP BY c.id ORDER BY datetime(COALESCE(c.published_at,c.updated_at,c.created_at)) DESC,c.version DESC,c.id DESC",
            new[] { ("@tenant", (object)Empresa), ("@module", Modulo) });
        // Admins keep every row CurrentChecklistRows returns. Other users keep only rows that are
        // published and assigned to them.
        var checklists = CurrentChecklistRows(publishedRows, c => IsAdmin || (Convert.ToString(c["status"]) == "published" && IsAssignedToCurrentUser(c)));
        // For admins this is the module's 30 newest executions, whoever ran them.
        var recent = Query(conn, @"SELECT e.id,e.checklist_id,c.name checklist_name,e.status,e.score,e.started_at,e.completed_at,e.executor,c.report_enabled,
            (SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nonconformities
            FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id
            WHERE e.tenant=@tenant AND c.module=@module ORDER BY e.id DESC LIMIT 30",
            new[] { ("@tenant", (object)Empresa), ("@module", Modulo) });
        // For non-admins, recent is replaced by their own in-progress executions, and only those
        // whose checklist is among the ones they can see.
        if (!IsAdmin)
        {
            var allExecutions = Query(conn, @"SELECT e.id,e.checklist_id,c.name checklist_name,e.status,e.score,e.started_at,e.completed_at,e.executor,c.report_enabled,
                (SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nonconformities
                FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id
                WHERE e.tenant=@tenant AND c.module=@module AND lower(e.executor)=lower(@user) ORDER BY e.id DESC",
                new[] { ("@tenant", (object)Empresa), ("@module", Modulo), ("@user", Usuario) });
            var pendingIds = checklists.Select(c => Convert.ToInt64(c["id"])).ToHashSet();
            recent = allExecutions.Where(e => Convert.ToString(e["status"]) == "in_progress" && pendingIds.Contains(Convert.ToInt64(e["checklist_id"]))).ToList();
        }
        // Holds the same ids as pendingIds. It is built for both roles because the schedule filter
        // below needs it.
        var allowedIds = checklists.Select(c => Convert.ToInt64(c["id"])).ToHashSet();
        var insights = IsAdmin ? BuildAdminInsights(conn) : new List<Dictionary<string, object?>>();
        // Counts executions started in the last 30 days by SQLite's own clock, not the
        // DateTime.Now used in Executions. Because answers are joined too, executions and
        // completions use DISTINCT, while nonconformities add up one per flagged answer row.
        var metrics = Query(conn, @"SELECT COUNT(DISTINCT c.logical_id) checklists,COUNT(DISTINCT e.id) executions,COUNT(DISTINCT CASE WHEN e.status='completed' THEN e.id END) completed,COALESCE(SUM(CASE WHEN a.is_nonconformity=1 THEN 1 ELSE 0 END),0) nonconformities FROM mc_checklists c LEFT JOIN mc_executions e ON e.checklist_id=c.id AND e.tenant=c.tenant AND datetime(e.started_at)>=datetime('now','-30 days') LEFT JOIN mc_answers a ON a.execution_id=e.id WHERE c.tenant=@tenant AND c.module=@module AND c.status IN('published','superseded')",
            new[] { ("@tenant", (object)Empresa), ("@module", Modulo) }).First();
        // Replaces the SQL count of logical ids with the number of checklists actually visible to
        // the caller.
        metrics["checklists"] = checklists.Count;
        // Non-admin metrics report the length of their pending list as executions and fix
        // completed and nonconformities at 0.
        if (!IsAdmin) metrics = new Dictionary<string, object?> { { "checklists", checklists.Count }, { "executions", recent.Count }, { "completed", 0 }, { "nonconformities", 0 } };
        // Admins get the LIMIT 30 in SQL. For other users the assignment check runs in C#, so
        // every slot is fetched and then filtered and trimmed to 30 on the next line.
        var schedule = Query(conn, @"SELECT s.*,c.name checklist_name FROM mc_schedule_slots s JOIN mc_checklists c ON c.id=s.checklist_id WHERE s.tenant=@tenant AND c.module=@module ORDER BY s.available_from DESC" + (IsAdmin ? " LIMIT 30" : ""),
            new[] { ("@tenant", (object)Empresa), ("@module", Modulo) });
        if (!IsAdmin) schedule = schedule.Where(s => allowedIds.Contains(Convert.ToInt64(s["checklist_id"])) && SlotAssignedToCurrentUser(s)).Take(30).ToList();
        return Json(new { checklists, recentExecutions = recent, adminInsights = insights, metrics, schedule, isAdmin = IsAdmin, tenant = Empresa, module = Modulo, user = Usuario });
    }

    /// <summary>
    /// Returns the same NotFound for a missing id, another tenant's or module's id, or a checklist
    /// not assigned to a non-admin. Questions come back in sort_order, with id as the tie-breaker.
    /// </summary>
    [HttpGet("api/checklists/{id:long}")]
    public IActionResult GetChecklist(long id)
    {
        if (!HasApplicationAccess()) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        var checklist = Query(conn, "SELECT * FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module", new[] { ("@id", (object)id), ("@tenant", (object)Empresa), ("@module", Modulo) }).FirstOrDefault();
        if (checklist == null || (!IsAdmin && !IsAssignedToCurrentUser(checklist))) return NotFound();
        var questions = Query(conn, "SELECT * FROM mc_questions WHERE checklist_id=@id ORDER BY sort_order,id", new[] { ("@id", (object)id) });
        return Json(new { checklist, questions });
    }

    /// <summary>
    /// Admin only. All validation happens before the database is touched, and a null question list
    /// is treated as empty.
    /// </summary>
    [HttpPost("api/checklists")]
    public IActionResult SaveChecklist([FromBody] ChecklistInput input)
    {
        if (!IsAdmin) return Forbid();
        if (string.IsNullOrWhiteSpace(input.Name)) return BadRequest(new { message = "Informe o nome do checklist." });
        // Numbers questions from 1 by their position in the input, blank ones included. The second
        // question's error is reported as "Pergunta 2: ...", and all errors are joined with
        // newlines.
        var questionErrors = (input.Questions ?? new List<QuestionInput>())
            .Select((q, i) => new { Number = i + 1, Error = ValidateQuestionDefinition(q) })
            .Where(x => x.Error != null)
            .Select(x => $"Pergunta {x.Number}: {x.Error}")
            .ToList();

        if (questionErrors.Count > 0)
        {
            return BadRequest(new { message = string.Join("\n", questionErrors) });
        }

        EnsureDatabase();
        using var conn = Open();
        // If an early return happens before Commit, disposing the transaction rolls back anything
        // already written, such as the updates and the question deletes.
        using var tx = conn.BeginTransaction();
        var id = input.Id;
        // An id of 0 creates a new checklist as draft version 1. It then gets a logical_id of 32
        // lowercase hex characters made from 16 random bytes.
        if (id == 0)
        {
            id = ExecuteInsert(conn, @"INSERT INTO mc_checklists(tenant,module,name,description,status,version,ai_enabled,report_enabled,report_prompt,created_by,created_at,updated_at,execution_mode,schedule_type,max_per_day,max_per_user_day,min_interval_minutes,allowed_weekdays,window_start,window_end,start_date,end_date,timezone,recurrence_interval,assignment_mode,assigned_users,assigned_groups,assigned_profiles,reminders)
                VALUES(@tenant,@module,@name,@description,'draft',1,@ai,@report,@prompt,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,@mode,@scheduleType,@maxDay,@maxUser,@interval,@weekdays,@windowStart,@windowEnd,@startDate,@endDate,@timezone,@recurrence,@assignmentMode,@users,@groups,@profiles,@reminders)",
                new[] { ("@tenant", (object)Empresa), ("@module", Modulo), ("@name", input.Name.Trim()), ("@description", input.Description ?? ""), ("@ai", input.AiEnabled ? 1 : 0), ("@report", input.ReportEnabled ? 1 : 0), ("@prompt", input.ReportPrompt ?? ""), ("@user", Usuario), ("@mode", input.ExecutionMode ?? "free"), ("@scheduleType", input.ScheduleType ?? "none"), ("@maxDay", input.MaxPerDay), ("@maxUser", input.MaxPerUserDay), ("@interval", input.MinIntervalMinutes), ("@weekdays", input.AllowedWeekdays ?? ""), ("@windowStart", input.WindowStart ?? ""), ("@windowEnd", input.WindowEnd ?? ""), ("@startDate", input.StartDate ?? ""), ("@endDate", input.EndDate ?? ""), ("@timezone", input.Timezone ?? "America/Sao_Paulo"), ("@recurrence", input.RecurrenceInterval), ("@assignmentMode", input.AssignmentMode ?? "any"), ("@users", input.AssignedUsers ?? ""), ("@groups", input.AssignedGroups ?? ""), ("@profiles", input.AssignedProfiles ?? ""), ("@reminders", input.Reminders ?? "") });
            Execute(conn, "UPDATE mc_checklists SET logical_id=lower(hex(randomblob(16))) WHERE id=@id", new[] { ("@id", (object)id) });
        }
        else
        {
            // Only a draft in the caller's tenant and module can be edited. Published versions are
            // rejected with a message to create a new version.
            var exists = Query(conn, "SELECT id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", new[] { ("@id", (object)id), ("@tenant", (object)Empresa), ("@module", Modulo) });
            if (!exists.Any()) return BadRequest(new { message = "Versões publicadas são imutáveis. Use Nova versão." });
            Execute(conn, @"UPDATE mc_checklists SET name=@name,description=@description,ai_enabled=@ai,report_enabled=@report,
                report_prompt=@prompt,execution_mode=@mode,schedule_type=@scheduleType,max_per_day=@maxDay,max_per_user_day=@maxUser,min_interval_minutes=@interval,
                allowed_weekdays=@weekdays,window_start=@windowStart,window_end=@windowEnd,start_date=@startDate,end_date=@endDate,timezone=@timezone,
                recurrence_interval=@recurrence,assignment_mode=@assignmentMode,assigned_users=@users,assigned_groups=@groups,assigned_profiles=@profiles,reminders=@reminders,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'",
                new[] { ("@name", (object)input.Name.Trim()), ("@description", input.Description ?? ""), ("@ai", input.AiEnabled ? 1 : 0), ("@report", input.ReportEnabled ? 1 : 0), ("@prompt", input.ReportPrompt ?? ""), ("@mode", input.ExecutionMode ?? "free"), ("@scheduleType", input.ScheduleType ?? "none"), ("@maxDay", input.MaxPerDay), ("@maxUser", input.MaxPerUserDay), ("@interval", input.MinIntervalMinutes), ("@weekdays", input.AllowedWeekdays ?? ""), ("@windowStart", input.WindowStart ?? ""), ("@windowEnd", input.WindowEnd ?? ""), ("@startDate", input.StartDate ?? ""), ("@endDate", input.EndDate ?? ""), ("@timezone", input.Timezone ?? "America/Sao_Paulo"), ("@recurrence", input.RecurrenceInterval), ("@assignmentMode", input.AssignmentMode ?? "any"), ("@users", input.AssignedUsers ?? ""), ("@groups", input.AssignedGroups ?? ""), ("@profiles", input.AssignedProfiles ?? ""), ("@reminders", input.Reminders ?? ""), ("@id", id), ("@tenant", Empresa), ("@module", Modulo) });
            // Existing questions are deleted here and reinserted in full by the loop below.
            Execute(conn, "DELETE FROM mc_questions WHERE checklist_id=@id", new[] { ("@id", (object)id) });
        }
        // Applies to both new and edited checklists. A negative overdue value is stored as 0, and
        // a radius of 0 or less becomes 500.
        Execute(conn, "UPDATE mc_checklists SET allow_parallel_executions=@parallel,overdue_minutes=@overdue,require_start_location=@requireLocation,location_latitude=@latitude,location_longitude=@longitude,location_radius_meters=@radius WHERE id=@id",
            new[] { ("@parallel", (object)(input.AllowParallelExecutions ? 1 : 0)), ("@overdue", Math.Max(0, input.OverdueMinutes)), ("@requireLocation", input.RequireStartLocation ? 1 : 0), ("@latitude", input.LocationLatitude), ("@longitude", input.LocationLongitude), ("@radius", input.LocationRadiusMeters <= 0 ? 500 : input.LocationRadiusMeters), ("@id", id) });
        // sort_order runs from 0 across the kept questions only. Blank-label questions are skipped
        // without using up a number, so stored order can differ from the numbering in validation
        // messages.
        var order = 0;
        foreach (var q in input.Questions ?? new List<QuestionInput>())
        {
            if (string.IsNullOrWhiteSpace(q.Label)) continue;
            // A question without a FieldKey gets "field_" plus a 32-character hex GUID. Options
            // are stored as a JSON array, with null stored as "[]".
            Execute(conn, @"INSERT INTO mc_questions(checklist_id,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images,condition_field_key,condition_operator,condition_value)
                VALUES(@checklist,@key,@label,@type,@required,@ai,@expected,@expectedTo,@operator,@ruleConfig,@sort,@options,@criteria,@instruction,@tolerance,@confidence,@human,@photoMode,@references,@conditionField,@conditionOperator,@conditionValue)",
                new[] { ("@checklist", (object)id), ("@key", string.IsNullOrWhiteSpace(q.FieldKey) ? $"field_{Guid.NewGuid():N}" : q.FieldKey), ("@label", q.Label.Trim()), ("@type", q.Type ?? "text"), ("@required", q.Required ? 1 : 0), ("@ai", q.AiEnabled ? 1 : 0), ("@expected", q.ExpectedValue ?? ""), ("@expectedTo", q.ExpectedValueTo ?? ""), ("@operator", q.RuleOperator ?? ""), ("@ruleConfig", q.RuleConfigJson ?? "{}"), ("@sort", order++), ("@options", JsonSerializer.Serialize(q.Options ?? new List<string>())), ("@criteria", q.AiCriteria ?? ""), ("@instruction", q.AiInstruction ?? ""), ("@tolerance", q.AiTolerance ?? ""), ("@confidence", q.AiConfidence), ("@human", q.RequireHumanConfirmation ? 1 : 0), ("@photoMode", q.PhotoCaptureMode ?? "CameraOnly"), ("@references", q.ReferenceImages ?? ""), ("@conditionField", q.ConditionFieldKey ?? ""), ("@conditionOperator", q.ConditionOperator ?? ""), ("@conditionValue", q.ConditionValue ?? "") });
        }
        // Only "restricted", in any casing, is kept. Null or any other value becomes "all_app".
        var accessMode = input.AccessMode?.Equals("restricted", StringComparison.OrdinalIgnoreCase) == true ? "restricted" : "all_app";
        Execute(conn, "UPDATE mc_checklists SET access_mode=@mode WHERE id=@id AND tenant=@tenant", new[] { ("@mode", (object)accessMode), ("@id", id), ("@tenant", Empresa) });
        // Runs inside the same transaction, so the assignments are committed or discarded together
        // with the checklist.
        SyncAssignments(conn, id, input);
        tx.Commit();
        // Returns the new id on creation or the unchanged id on edit.
        return Json(new { ok = true, id });
    }
}
