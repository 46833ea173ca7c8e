/*
 * Drives checklist versions and their runs through their lifecycle over HTTP: publishing drafts,
 * reopening a published version as a new draft, duplicating, changing access, soft-deleting
 * drafts, starting executions, releasing on-demand slots and reading an execution with its
 * answers. Most actions first look up the checklist filtered by tenant (Empresa) and module
 * (Modulo), and most require IsAdmin before touching the database. Versions of one checklist share
 * a logical_id and are chained through previous_id: Revise creates a draft that points back to the
 * published row, and Publish later marks that predecessor superseded. Each action calls
 * EnsureDatabase and opens its own SQLite connection; Revise, Duplicate, UpdateChecklistAccess and
 * DeleteDraft group their writes in a transaction.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers;

public partial class MyCheckListController : MyCheckListModuleController
{
    /// <summary>
    /// Turns a draft into the live version, retires the version it was revised from, and creates
    /// its schedule slots.
    /// </summary>
    [HttpPost("api/checklists/{id:long}/publish")]
    public IActionResult Publish(long id)
    {
        if (!IsAdmin) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        // previous_id is read now, while the row is still a draft, so the predecessor can be
        // superseded after the status changes.
        var current = Query(conn, "SELECT previous_id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (current is null) return BadRequest(new { error = "Checklist não encontrado ou já publicado." });
        // Finds choice questions that cannot be answered: options_json that is NULL, not valid
        // JSON or shorter than two elements. For example '["Sim"]' has length 1 and blocks
        // publishing.
        var incomplete = Query(conn, "SELECT q.label FROM mc_questions q WHERE q.checklist_id=@id AND q.type IN('single_choice','multi_choice') AND (q.options_json IS NULL OR json_valid(q.options_json)=0 OR json_array_length(q.options_json)<2)", ("@id", id));
        if (incomplete.Count > 0) return BadRequest(new { error = "Adicione pelo menos duas opções para: " + string.Join(", ", incomplete.Select(x => Convert.ToString(x["label"])!)) });
        // Repeating status='draft' here means a row published by another request after the earlier
        // SELECT is not updated, and changed stays 0.
        var changed = Execute(conn, "UPDATE mc_checklists SET status='published',published_at=CURRENT_TIMESTAMP,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
        // Supersede the predecessor only when this publish actually happened, so a failed publish
        // leaves the older version live.
        if (changed > 0 && current?["previous_id"] != null) Execute(conn, "UPDATE mc_checklists SET status='superseded',updated_at=CURRENT_TIMESTAMP WHERE id=@old AND tenant=@tenant AND module=@module", ("@old", current["previous_id"]), ("@tenant", Empresa), ("@module", Modulo));
        // Slots are generated only for a version that was just published.
        if (changed > 0) GenerateScheduleSlots(conn, id);
        // A zero row count reports the same message as a missing draft.
        return changed == 0 ? BadRequest(new { error = "Checklist não encontrado ou já publicado." }) : Json(new { ok = true });
    }

    /// <summary>
    /// Reopens a published version as an editable draft, copying settings, questions and AI
    /// reference media.
    /// </summary>
    [HttpPost("api/checklists/{id:long}/revise")]
    public IActionResult Revise(long id)
    {
        if (!IsAdmin) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        // Returning early before Commit disposes the transaction without committing; those paths
        // have written nothing.
        using var tx = conn.BeginTransaction();
        var source = Query(conn, "SELECT * FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='published'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (source is null) return BadRequest(new { error = "Somente uma versão publicada pode ser reaberta." });
        // If a draft derived from this version already exists, it is returned with existing=true
        // instead of creating a second one.
        var existing = Query(conn, "SELECT id FROM mc_checklists WHERE previous_id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (existing != null) return Json(new { ok = true, checklistId = Convert.ToInt64(existing["id"]), existing = true });
        // Copies the published row with status 'draft', version+1, previous_id set to the source
        // id, the current user as creator, and the same logical_id so the versions stay grouped.
        // For example, published version 3 yields draft version 4 pointing back to version 3.
        var newId = ExecuteInsert(conn, @"INSERT INTO mc_checklists(tenant,module,name,description,status,version,ai_enabled,report_enabled,report_prompt,created_by,created_at,updated_at,previous_id,execution_mode,schedule_type,max_per_day,max_per_user_day,min_interval_minutes,allowed_weekdays,window_start,window_end,start_date,end_date,timezone,recurrence_interval,assignment_mode,assigned_users,assigned_groups,assigned_profiles,reminders,logical_id,access_mode)
            SELECT tenant,module,name,description,'draft',version+1,ai_enabled,report_enabled,report_prompt,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,id,execution_mode,schedule_type,max_per_day,max_per_user_day,min_interval_minutes,allowed_weekdays,window_start,window_end,start_date,end_date,timezone,recurrence_interval,assignment_mode,assigned_users,assigned_groups,assigned_profiles,reminders,logical_id,access_mode FROM mc_checklists WHERE id=@previous AND tenant=@tenant AND module=@module",
            ("@user", Usuario), ("@previous", id), ("@tenant", Empresa), ("@module", Modulo));
        // The parallel-execution, overdue and start-location columns are copied in a second
        // statement from the old row into the new one.
        Execute(conn, "UPDATE mc_checklists SET allow_parallel_executions=(SELECT allow_parallel_executions FROM mc_checklists WHERE id=@oldid),overdue_minutes=(SELECT overdue_minutes FROM mc_checklists WHERE id=@oldid),require_start_location=(SELECT require_start_location FROM mc_checklists WHERE id=@oldid),location_latitude=(SELECT location_latitude FROM mc_checklists WHERE id=@oldid),location_longitude=(SELECT location_longitude FROM mc_checklists WHERE id=@oldid),location_radius_meters=(SELECT location_radius_meters FROM mc_checklists WHERE id=@oldid) WHERE id=@newid", ("@newid", newId), ("@oldid", id));
        // Questions are copied under the new checklist id with the same field_key and sort_order
        // values.
        Execute(conn, @"INSERT INTO mc_questions(checklist_id,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images,condition_field_key,condition_operator,condition_value)
            SELECT @newid,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images,condition_field_key,condition_operator,condition_value FROM mc_questions WHERE checklist_id=@oldid", ("@newid", newId), ("@oldid", id));
        // Reference media of this tenant attached to the old version are copied to the new version
        // id, keeping the logical id and recording the current user and time.
        Execute(conn, "INSERT INTO mc_ai_reference_media(tenant,checklist_logical_id,checklist_version_id,field_key,media_url,reference_kind,caption,sort_order,created_by,created_at,is_active) SELECT tenant,checklist_logical_id,@newid,field_key,media_url,reference_kind,caption,sort_order,@user,CURRENT_TIMESTAMP,is_active FROM mc_ai_reference_media WHERE tenant=@tenant AND checklist_version_id=@oldid", ("@newid", newId), ("@oldid", id), ("@user", Usuario), ("@tenant", Empresa));
        tx.Commit();
        return Json(new { ok = true, checklistId = newId });
    }

    /// <summary>
    /// Makes an independent copy: a version-1 draft named "Cópia de " plus the source name, with no
    /// previous_id and its own logical_id.
    /// </summary>
    [HttpPost("api/checklists/{id:long}/duplicate")]
    public IActionResult Duplicate(long id)
    {
        if (!IsAdmin) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // The source is matched by id, tenant and module only, with no status filter.
        var source = Query(conn, "SELECT * FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (source is null) return NotFound(new { error = "Checklist não encontrado." });
        var newId = ExecuteInsert(conn, @"INSERT INTO mc_checklists(tenant,module,name,description,status,version,ai_enabled,report_enabled,report_prompt,created_by,created_at,updated_at,execution_mode,schedule_type,max_per_day,max_per_user_day,min_interval_minutes,allowed_weekdays,window_start,window_end,start_date,end_date,timezone,recurrence_interval,assignment_mode,assigned_users,assigned_groups,assigned_profiles,reminders)
            SELECT @tenant,@module,@name,description,'draft',1,ai_enabled,report_enabled,report_prompt,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,execution_mode,schedule_type,max_per_day,max_per_user_day,min_interval_minutes,allowed_weekdays,window_start,window_end,start_date,end_date,timezone,recurrence_interval,assignment_mode,assigned_users,assigned_groups,assigned_profiles,reminders FROM mc_checklists WHERE id=@source",
            ("@tenant", Empresa), ("@module", Modulo), ("@name", "Cópia de " + Convert.ToString(source["name"])!), ("@description", source["description"]), ("@ai", source["ai_enabled"]), ("@report", source["report_enabled"]), ("@prompt", source["report_prompt"]), ("@user", Usuario), ("@source", id));
        // Gives the copy a fresh random 32-character hex logical_id, so it is not grouped with the
        // source's versions. This must run before the media copy, which reads that value.
        Execute(conn, "UPDATE mc_checklists SET logical_id=lower(hex(randomblob(16))) WHERE id=@id", ("@id", newId));
        // Same column copy as in Revise: parallel executions, overdue minutes and start-location
        // settings.
        Execute(conn, "UPDATE mc_checklists SET allow_parallel_executions=(SELECT allow_parallel_executions FROM mc_checklists WHERE id=@oldid),overdue_minutes=(SELECT overdue_minutes FROM mc_checklists WHERE id=@oldid),require_start_location=(SELECT require_start_location FROM mc_checklists WHERE id=@oldid),location_latitude=(SELECT location_latitude FROM mc_checklists WHERE id=@oldid),location_longitude=(SELECT location_longitude FROM mc_checklists WHERE id=@oldid),location_radius_meters=(SELECT location_radius_meters FROM mc_checklists WHERE id=@oldid) WHERE id=@newid", ("@newid", newId), ("@oldid", id));
        Execute(conn, @"INSERT INTO mc_questions(checklist_id,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images,condition_field_key,condition_operator,condition_value)
            SELECT @newid,field_key,label,type,required,ai_enabled,expected_value,expected_value_to,rule_operator,rule_config_json,sort_order,options_json,ai_criteria,ai_instruction,ai_tolerance,ai_confidence,require_human_confirmation,photo_capture_mode,reference_images,condition_field_key,condition_operator,condition_value FROM mc_questions WHERE checklist_id=@oldid", ("@newid", newId), ("@oldid", id));
        // The subquery reads the logical_id assigned above, so the copied media belong to the new
        // checklist rather than the source.
        Execute(conn, "INSERT INTO mc_ai_reference_media(tenant,checklist_logical_id,checklist_version_id,field_key,media_url,reference_kind,caption,sort_order,created_by,created_at,is_active) SELECT tenant,(SELECT logical_id FROM mc_checklists WHERE id=@newid),@newid,field_key,media_url,reference_kind,caption,sort_order,@user,CURRENT_TIMESTAMP,is_active FROM mc_ai_reference_media WHERE tenant=@tenant AND checklist_version_id=@oldid", ("@newid", newId), ("@oldid", id), ("@user", Usuario), ("@tenant", Empresa));
        tx.Commit();
        return Json(new { ok = true, checklistId = newId });
    }

    /// <summary>
    /// Sets access mode and assignee lists on every non-deleted version sharing the checklist's
    /// logical_id, then resynchronises assignments.
    /// </summary>
    [HttpPut("api/checklists/{id:long}/access")]
    public IActionResult UpdateChecklistAccess(long id, [FromBody] ChecklistAccessInput input)
    {
        if (!IsAdmin) return Forbid();
        // Any value other than "restricted" (case-insensitive) becomes "all_app": "Restricted"
        // gives restricted, while null or "foo" gives all_app.
        var mode = input.AccessMode?.Equals("restricted", StringComparison.OrdinalIgnoreCase) == true ? "restricted" : "all_app";
        // Restricted access needs at least one non-blank user, group or profile list; this is
        // checked before the database is opened.
        if (mode == "restricted" && string.IsNullOrWhiteSpace(input.AssignedUsers) && string.IsNullOrWhiteSpace(input.AssignedGroups) && string.IsNullOrWhiteSpace(input.AssignedProfiles))
            return BadRequest(new { error = "Selecione ao menos um usuário, grupo ou perfil para o acesso restrito." });
        EnsureDatabase();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Only a draft or published version can be the entry point; its logical_id selects the
        // whole family.
        var row = Query(conn, "SELECT logical_id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status IN('draft','published')", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (row is null) return NotFound(new { error = "Checklist não encontrado." });
        var logical = Convert.ToString(row["logical_id"]) ?? "";
        // Applies to every version of the family except deleted ones, superseded versions
        // included. Null lists are stored as empty strings.
        Execute(conn, "UPDATE mc_checklists SET access_mode=@mode,assigned_users=@users,assigned_groups=@groups,assigned_profiles=@profiles,updated_at=CURRENT_TIMESTAMP WHERE tenant=@tenant AND module=@module AND logical_id=@logical AND status<>'deleted'",
            ("@mode", mode), ("@users", input.AssignedUsers ?? ""), ("@groups", input.AssignedGroups ?? ""), ("@profiles", input.AssignedProfiles ?? ""),
            ("@tenant", Empresa), ("@module", Modulo), ("@logical", logical));
        // SyncAssignments runs per version inside the same transaction, with a ChecklistInput
        // built from the request fields.
        foreach (var version in Query(conn, "SELECT id FROM mc_checklists WHERE tenant=@tenant AND module=@module AND logical_id=@logical AND status<>'deleted'", ("@tenant", Empresa), ("@module", Modulo), ("@logical", logical)))
            SyncAssignments(conn, Convert.ToInt64(version["id"]), new ChecklistInput { AccessMode = mode, AssignmentMode = input.AssignmentMode, AssignedUsers = input.AssignedUsers, AssignedGroups = input.AssignedGroups, AssignedProfiles = input.AssignedProfiles });
        tx.Commit();
        return Json(new { ok = true, accessMode = mode });
    }

    /// <summary>
    /// Soft-deletes a draft: the row remains with status 'deleted', who deleted it and when, and
    /// its assignments are deactivated.
    /// </summary>
    [HttpDelete("api/checklists/{id:long}")]
    public IActionResult DeleteDraft(long id)
    {
        if (!IsAdmin) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var row = Query(conn, "SELECT id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (row is null) return BadRequest(new { error = "Somente rascunhos podem ser excluídos." });
        // The status check happened in the SELECT above, so this update filters by id only.
        Execute(conn, "UPDATE mc_checklists SET status='deleted',deleted_at=CURRENT_TIMESTAMP,deleted_by=@user,updated_at=CURRENT_TIMESTAMP WHERE id=@id", ("@user", Usuario), ("@id", id));
        // Assignments are switched off rather than removed.
        Execute(conn, "UPDATE mc_checklist_assignments SET is_active=0 WHERE tenant=@tenant AND checklist_version_id=@id", ("@tenant", Empresa), ("@id", id));
        tx.Commit();
        return Json(new { ok = true });
    }

    /// <summary>
    /// Starts a run of a published checklist for the current user, or resumes an open one when
    /// parallel runs are not allowed.
    /// </summary>
    [HttpPost("api/executions")]
    public IActionResult StartExecution([FromBody] StartExecutionInput input)
    {
        if (!HasApplicationAccess()) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        var checklist = Query(conn, "SELECT * FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='published'", ("@id", input.ChecklistId), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (checklist is null) return BadRequest(new { error = "Publique o checklist antes de executar." });
        // Global admins only follow executions; the published check comes first, so an unpublished
        // checklist reports that error instead.
        if (IsGlobalAdmin) return BadRequest(new { error = "No modo administrador a execução é apenas acompanhada. Acesse como cliente para executar." });
        if (!IsAssignedToCurrentUser(checklist)) return Forbid();

        // The executor is compared case-insensitively, and the newest in-progress execution is
        // taken.
        var openExecution = Query(conn, "SELECT id FROM mc_executions WHERE tenant=@tenant AND checklist_id=@checklist AND lower(executor)=lower(@user) AND status='in_progress' ORDER BY id DESC LIMIT 1", ("@tenant", Empresa), ("@checklist", input.ChecklistId), ("@user", Usuario)).FirstOrDefault();
        // A missing allow_parallel_executions value counts as 0, so the open execution is resumed
        // and no availability or location checks run.
        if (openExecution != null && Convert.ToInt32(checklist.GetValueOrDefault("allow_parallel_executions") ?? 0) == 0)
            return Json(new { ok = true, executionId = Convert.ToInt64(openExecution["id"]), resumed = true, message = "Você já possui uma execução aberta. Ela foi retomada sem perder respostas." });
        // Availability and location are validated only when a new execution will be created.
        var availabilityError = ValidateExecutionAvailability(conn, checklist, Usuario, input.SlotId);
        if (availabilityError != null) return BadRequest(new { error = availabilityError });
        var locationError = ValidateStartLocation(checklist, input);
        if (locationError != null) return BadRequest(new { error = locationError });
        // Location comes from input.Location, else "lat,lon" in invariant culture (for example
        // "-23.5,-46.6"), else an empty string.
        var id = ExecuteInsert(conn, @"INSERT INTO mc_executions(tenant,checklist_id,executor,status,started_at,last_activity_at,current_question,origin_channel,row_version,location)
            VALUES(@tenant,@checklist,@user,'in_progress',CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,0,'web',0,@location)", ("@tenant", Empresa), ("@checklist", input.ChecklistId), ("@user", Usuario), ("@location", input.Location ?? (input.Latitude.HasValue && input.Longitude.HasValue ? input.Latitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + input.Longitude.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")));
        // The slot is claimed only while still 'available'; if not, no row changes and the
        // execution already created stays.
        if (input.SlotId > 0) Execute(conn, "UPDATE mc_schedule_slots SET status='in_progress',execution_id=@execution,started_at=CURRENT_TIMESTAMP WHERE id=@slot AND tenant=@tenant AND status='available'", ("@execution", id), ("@slot", input.SlotId), ("@tenant", Empresa));
        // The opening is built before the exposure row is written.
        var opening = BuildOperatorOpening(conn, checklist, Usuario, id);
        // Records that the opening was shown, with candidate_id 0 and a fingerprint of the form
        // OPERATOR_OPENING:{execution id}.
        Execute(conn, "INSERT INTO mc_proactive_exposures(tenant,candidate_id,user_id,execution_id,shown_at,fingerprint) VALUES(@tenant,0,@user,@execution,CURRENT_TIMESTAMP,@fingerprint)", ("@tenant", Empresa), ("@user", Usuario), ("@execution", id), ("@fingerprint", $"OPERATOR_OPENING:{id}"));
        return Json(new { ok = true, executionId = id, opening });
    }

    /// <summary>
    /// Creates a single on-demand slot for a published checklist whose execution_mode is 'demand'.
    /// </summary>
    [HttpPost("api/checklists/{id:long}/release")]
    public IActionResult Release(long id, [FromBody] ReleaseInput input)
    {
        if (!IsAdmin) return Forbid();
        EnsureDatabase();
        using var conn = Open();
        var checklist = Query(conn, "SELECT id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='published' AND execution_mode='demand'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo)).FirstOrDefault();
        if (checklist is null) return BadRequest(new { error = "Checklist por demanda não encontrado." });
        // Defaults use local time: with no AvailableFrom the slot opens now, and with no DueAt it
        // is due one day later, for example 10:00 today to 10:00 tomorrow.
        var available = input.AvailableFrom ?? DateTime.Now;
        var due = input.DueAt ?? available.AddDays(1);
        // A new GUID in "N" format keeps each released slot's key distinct.
        var key = $"demand:{id}:{Guid.NewGuid():N}";
        // A slot whose start is not later than now is 'available', otherwise 'future'; grace_until
        // equals due_at, and dates are stored in the sortable "s" format.
        var slot = ExecuteInsert(conn, "INSERT INTO mc_schedule_slots(tenant,checklist_id,slot_key,status,assigned_user,assigned_group,available_from,due_at,grace_until) VALUES(@tenant,@id,@key,@status,@user,@group,@available,@due,@grace)",
            ("@tenant", Empresa), ("@id", id), ("@key", key), ("@status", available <= DateTime.Now ? "available" : "future"), ("@user", input.AssignedUser ?? ""), ("@group", input.AssignedGroup ?? ""), ("@available", available.ToString("s")), ("@due", due.ToString("s")), ("@grace", due.ToString("s")));
        return Json(new { ok = true, slotId = slot });
    }

    /// <summary>
    /// Returns an execution, its checklist header and every question with its answer, if any.
    /// </summary>
    [HttpGet("api/executions/{id:long}")]
    public IActionResult GetExecution(long id)
    {
        EnsureDatabase();
        using var conn = Open();
        var exec = Query(conn, @"SELECT e.*,c.name checklist_name,c.description,c.version,c.ai_enabled,c.report_enabled,c.report_prompt
            FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.id=@id AND e.tenant=@tenant", ("@id", id), ("@tenant", Empresa)).FirstOrDefault();
        // Non-admins see only their own executions (case-insensitive match); someone else's
        // execution gives NotFound, the same as a missing one.
        if (exec is null || (!IsAdmin && !string.Equals(Convert.ToString(exec["executor"]), Usuario, StringComparison.OrdinalIgnoreCase))) return NotFound();
        // The LEFT JOIN lists every question of the checklist, unanswered ones with null answer
        // columns. evidence_url is built only when evidence_id is greater than 0, and rows are
        // ordered by sort_order and then id.
        var answers = Query(conn, @"SELECT q.*,a.value,a.notes,a.is_nonconformity,a.ai_suggestion,a.ai_feedback,a.evidence_id,a.ai_confidence,a.ai_facts_json,a.confirmed_by_user,a.final_compliance,a.ai_suggested_compliance,a.ai_short_reason,a.ai_provider,a.ai_model,
            CASE WHEN a.evidence_id IS NOT NULL AND a.evidence_id>0 THEN '/MyCheckList/api/evidence/'||a.evidence_id ELSE NULL END evidence_url
            FROM mc_questions q LEFT JOIN mc_answers a ON a.question_id=q.id AND a.execution_id=@execution
            WHERE q.checklist_id=@checklist ORDER BY q.sort_order,q.id", ("@execution", id), ("@checklist", Convert.ToInt64(exec["checklist_id"])));
        return Json(new { execution = exec, answers });
    }
}
