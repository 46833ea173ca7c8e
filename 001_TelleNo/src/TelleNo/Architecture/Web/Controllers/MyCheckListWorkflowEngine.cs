/*
 * Stores workflow definitions and their running instances in SQLite, per tenant and module.
 * Published workflows start from checklist or action events, and each open instance has one open
 * step instance that Advance closes and follows to the next step. All state lives in the tables
 * that EnsureSchema creates. The public entry points call EnsureSchema first, except Advance and
 * CreateStepInstance, which expect the tables to exist. Every change that matters is also written
 * to mc_workflow_events through Audit.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Static helpers with no fields of their own; every method works only through the connection it is
/// given, and callers pass the tenant to scope each query.
/// </summary>
internal static class MyCheckListWorkflowEngine
{
    /// <summary>
    /// Safe to call repeatedly because every statement uses IF NOT EXISTS. The partial unique index
    /// allows at most one step instance per non-null checklist_execution_id, which is why
    /// AdvanceByChecklistExecution can read a single row.
    /// </summary>
    internal static void EnsureSchema(SqliteConnection c)
    {
        Exec(c, """
CREATE TABLE IF NOT EXISTS mc_workflows(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,name TEXT NOT NULL,description TEXT,status TEXT NOT NULL DEFAULT 'draft',version INTEGER NOT NULL DEFAULT 1,created_by TEXT,created_at TEXT,updated_at TEXT,published_at TEXT);
CREATE TABLE IF NOT EXISTS mc_workflow_steps(id INTEGER PRIMARY KEY AUTOINCREMENT,workflow_id INTEGER NOT NULL,step_key TEXT NOT NULL,name TEXT NOT NULL,step_type TEXT NOT NULL,sort_order INTEGER NOT NULL,checklist_id INTEGER,assignee_type TEXT,assignee_value TEXT,sla_minutes INTEGER NOT NULL DEFAULT 0,settings_json TEXT,UNIQUE(workflow_id,step_key));
CREATE TABLE IF NOT EXISTS mc_workflow_transitions(id INTEGER PRIMARY KEY AUTOINCREMENT,workflow_id INTEGER NOT NULL,from_step_id INTEGER NOT NULL,to_step_id INTEGER NOT NULL,event TEXT NOT NULL,label TEXT,condition_json TEXT,sort_order INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS mc_workflow_instances(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,workflow_id INTEGER NOT NULL,status TEXT NOT NULL,current_step_id INTEGER,started_by TEXT,started_at TEXT,completed_at TEXT,context_json TEXT);
CREATE TABLE IF NOT EXISTS mc_workflow_step_instances(id INTEGER PRIMARY KEY AUTOINCREMENT,instance_id INTEGER NOT NULL,step_id INTEGER NOT NULL,status TEXT NOT NULL,assigned_user TEXT,assigned_group TEXT,assigned_profile TEXT,due_at TEXT,started_at TEXT,completed_at TEXT,decision TEXT,notes TEXT,checklist_execution_id INTEGER,acted_by TEXT);
CREATE TABLE IF NOT EXISTS mc_workflow_events(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,instance_id INTEGER NOT NULL,step_instance_id INTEGER,event_type TEXT NOT NULL,actor TEXT,event_at TEXT,payload_json TEXT);
CREATE INDEX IF NOT EXISTS ix_mc_workflow_tenant_module ON mc_workflows(tenant,module);CREATE INDEX IF NOT EXISTS ix_mc_workflow_instances_tenant ON mc_workflow_instances(tenant,status);CREATE INDEX IF NOT EXISTS ix_mc_workflow_tasks_status ON mc_workflow_step_instances(status,due_at);CREATE UNIQUE INDEX IF NOT EXISTS ux_mc_workflow_step_execution ON mc_workflow_step_instances(checklist_execution_id) WHERE checklist_execution_id IS NOT NULL;
""");
        // CREATE TABLE IF NOT EXISTS leaves an existing mc_workflows table unchanged, so the
        // trigger columns are added separately when the table lacks them.
        AddColumn(c, "mc_workflows", "trigger_type", "TEXT NOT NULL DEFAULT 'manual'");
        AddColumn(c, "mc_workflows", "trigger_config_json", "TEXT NOT NULL DEFAULT '{}'");
    }
    /// <summary>
    /// The step dictionary must contain id, assignee_type, assignee_value and sla_minutes (a SELECT
    /// * row from mc_workflow_steps); a missing key throws. The new step instance is created as
    /// 'pending'.
    /// </summary>
    internal static void CreateStepInstance(SqliteConnection c, long instanceId, Dictionary<string, object?> step, string starter)
    {
        // A null assignee_type falls back to "starter". The three assignment targets start as
        // empty strings, not nulls, so an unknown type stores three empty strings.
        var type = Convert.ToString(step["assignee_type"] ?? "starter"); var value = Convert.ToString(step["assignee_value"]) ?? ""; string? user = "", group = "", profile = "";
        if (type == "starter") user = starter; else if (type == "user") user = value; else if (type == "group") group = value; else if (type == "profile") profile = value;
        // An SLA of 0 or less gives a null due_at, which RefreshOverdue never marks overdue. For
        // example, 90 gives the current UTC time plus 90 minutes in "yyyy-MM-ddTHH:mm:ss" form,
        // which SQLite's datetime() can compare.
        int sla = Convert.ToInt32(step["sla_minutes"] ?? 0); string? due = sla > 0 ? DateTime.UtcNow.AddMinutes(sla).ToString("s") : null;
        Exec(c, "INSERT INTO mc_workflow_step_instances(instance_id,step_id,status,assigned_user,assigned_group,assigned_profile,due_at) VALUES(@instance,@step,'pending',@user,@group,@profile,@due)", ("@instance", instanceId), ("@step", step["id"]), ("@user", user), ("@group", group), ("@profile", profile), ("@due", due));
    }
    /// <summary>
    /// If no open step instance in this tenant is linked to the execution, nothing happens;
    /// otherwise that step is completed with the "complete" action, so it takes that transition or
    /// the next step by sort order.
    /// </summary>
    internal static void AdvanceByChecklistExecution(SqliteConnection c, string tenant, long executionId, string actor)
    {
        EnsureSchema(c);
        var row = Row(c, "SELECT si.id,si.instance_id FROM mc_workflow_step_instances si JOIN mc_workflow_instances i ON i.id=si.instance_id WHERE si.checklist_execution_id=@execution AND i.tenant=@tenant AND si.status IN ('pending','in_progress','overdue')", ("@execution", executionId), ("@tenant", tenant));
        if (row is not null) Advance(c, tenant, Convert.ToInt64(row["instance_id"]), Convert.ToInt64(row["id"]), "complete", actor, "Checklist concluído.");
    }
    /// <summary>
    /// Starts at most one instance per matching published workflow for one checklist execution.
    /// "checklist_completed" workflows always qualify; "nonconformity" and "vision_event" qualify
    /// only when the matching flag is true.
    /// </summary>
    internal static void StartMatchingTriggers(SqliteConnection c, string tenant, string module, long checklistId, long executionId, bool hasNonconformity, bool hasVisionEvent, string actor)
    {
        EnsureSchema(c);
        var workflows = Rows(c, "SELECT * FROM mc_workflows WHERE tenant=@tenant AND module=@module AND status='published' AND trigger_type IN('checklist_completed','nonconformity','vision_event')", ("@tenant", tenant), ("@module", module));
        foreach (var wf in workflows)
        {
            var trigger = Convert.ToString(wf["trigger_type"]) ?? "manual";
            if (trigger == "nonconformity" && !hasNonconformity) continue;
            if (trigger == "vision_event" && !hasVisionEvent) continue;
            // A positive checklistId in the trigger config limits the workflow to that checklist;
            // for example {"checklistId":7} skips execution 9's checklist 9. A missing, zero or
            // non-numeric value, or JSON that fails to parse, lets the workflow match any
            // checklist.
            try { using var cfg = JsonDocument.Parse(Convert.ToString(wf["trigger_config_json"]) ?? "{}"); if (cfg.RootElement.TryGetProperty("checklistId", out var element) && element.TryGetInt64(out var configured) && configured > 0 && configured != checklistId) continue; } catch { }
            // The first step is the lowest sort_order, with ties broken by id; a workflow with no
            // steps is skipped.
            var firstStep = Row(c, "SELECT * FROM mc_workflow_steps WHERE workflow_id=@id ORDER BY sort_order,id LIMIT 1", ("@id", wf["id"])); if (firstStep is null) continue;
            // Skips the workflow if an instance already records this execution as its source, so
            // calling again for the same execution does not start duplicates.
            if (Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_workflow_instances WHERE workflow_id=@workflow AND json_extract(context_json,'$.sourceExecutionId')=@execution", ("@workflow", wf["id"]), ("@execution", executionId))) > 0) continue;
            // The instance starts 'running' at the first step, and the actor is both started_by
            // and the starter used for "starter" assignment. The same context JSON is stored on
            // the instance and in the audit payload.
            var context = JsonSerializer.Serialize(new { sourceExecutionId = executionId, sourceChecklistId = checklistId, trigger }); var instanceId = Insert(c, "INSERT INTO mc_workflow_instances(tenant,workflow_id,status,current_step_id,started_by,started_at,context_json) VALUES(@tenant,@workflow,'running',@step,@actor,CURRENT_TIMESTAMP,@context)", ("@tenant", tenant), ("@workflow", wf["id"]), ("@step", firstStep["id"]), ("@actor", actor), ("@context", context)); CreateStepInstance(c, instanceId, firstStep, actor); Audit(c, tenant, instanceId, null, "workflow_started", actor, context);
        }
    }
    /// <summary>
    /// Same flow as StartMatchingTriggers for "action_created" workflows, but with no
    /// trigger-config filter. Duplicates are detected through sourceActionId in the context.
    /// </summary>
    internal static void StartActionTriggers(SqliteConnection c, string tenant, string module, long actionId, string actor)
    {
        EnsureSchema(c);
        var workflows = Rows(c, "SELECT * FROM mc_workflows WHERE tenant=@tenant AND module=@module AND status='published' AND trigger_type='action_created'", ("@tenant", tenant), ("@module", module));
        foreach (var wf in workflows)
        {
            var firstStep = Row(c, "SELECT * FROM mc_workflow_steps WHERE workflow_id=@id ORDER BY sort_order,id LIMIT 1", ("@id", wf["id"])); if (firstStep is null) continue;
            var context = JsonSerializer.Serialize(new { sourceActionId = actionId, trigger = "action_created" });
            if (Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_workflow_instances WHERE workflow_id=@workflow AND json_extract(context_json,'$.sourceActionId')=@action", ("@workflow", wf["id"]), ("@action", actionId))) > 0) continue;
            var instanceId = Insert(c, "INSERT INTO mc_workflow_instances(tenant,workflow_id,status,current_step_id,started_by,started_at,context_json) VALUES(@tenant,@workflow,'running',@step,@actor,CURRENT_TIMESTAMP,@context)", ("@tenant", tenant), ("@workflow", wf["id"]), ("@step", firstStep["id"]), ("@actor", actor), ("@context", context));
            CreateStepInstance(c, instanceId, firstStep, actor); Audit(c, tenant, instanceId, null, "workflow_started", actor, context);
        }
    }
    /// <summary>
    /// Runs inside one transaction, so the step completion, the next step and the audit rows commit
    /// together. If anything throws, disposing the uncommitted transaction rolls it back.
    /// </summary>
    internal static void Advance(SqliteConnection c, string tenant, long instanceId, long stepInstanceId, string action, string actor, string notes)
    {
        // The step instance must belong to this instance and tenant, the instance must be
        // 'running', and the step must still be open (overdue counts as open); otherwise the
        // method throws.
        using var tx = c.BeginTransaction(); var current = Row(c, "SELECT si.*,s.workflow_id,s.step_key,s.sort_order FROM mc_workflow_step_instances si JOIN mc_workflow_steps s ON s.id=si.step_id JOIN mc_workflow_instances i ON i.id=si.instance_id WHERE si.id=@stepInstance AND si.instance_id=@instance AND i.tenant=@tenant AND i.status='running' AND si.status IN ('pending','in_progress','overdue')", ("@stepInstance", stepInstanceId), ("@instance", instanceId), ("@tenant", tenant)) ?? throw new InvalidOperationException("Etapa não está pendente.");
        // The step is marked 'completed' whatever the action, including "reject"; the action
        // itself is kept in decision and in the audit event type, such as "step_reject".
        Exec(c, "UPDATE mc_workflow_step_instances SET status='completed',completed_at=CURRENT_TIMESTAMP,decision=@decision,notes=@notes,acted_by=@actor WHERE id=@id", ("@decision", action), ("@notes", notes), ("@actor", actor), ("@id", stepInstanceId)); Audit(c, tenant, instanceId, stepInstanceId, "step_" + action, actor, JsonSerializer.Serialize(new { notes }));
        // Transition events match the action case-insensitively. When several match, the lowest
        // sort_order, then the lowest id, wins.
        var next = Row(c, "SELECT s.* FROM mc_workflow_transitions t JOIN mc_workflow_steps s ON s.id=t.to_step_id WHERE t.workflow_id=@workflow AND t.from_step_id=@from AND lower(t.event)=lower(@event) ORDER BY t.sort_order,t.id LIMIT 1", ("@workflow", current["workflow_id"]), ("@from", current["step_id"]), ("@event", action));
        // Only exactly "complete" or "approve" fall back to sort order. For example, with steps at
        // sort orders 1, 2 and 3 and no matching transition from 2, the next step is 3. Steps
        // sharing the current sort_order are never reached this way.
        if (next is null && (action == "complete" || action == "approve")) next = Row(c, "SELECT * FROM mc_workflow_steps WHERE workflow_id=@workflow AND sort_order>@sort ORDER BY sort_order,id LIMIT 1", ("@workflow", current["workflow_id"]), ("@sort", current["sort_order"]));
        if (next is null)
        {
            // With no next step, "reject" ends the instance as 'rejected' and any other action
            // ends it as 'completed'.
            var status = action == "reject" ? "rejected" : "completed"; Exec(c, "UPDATE mc_workflow_instances SET status=@status,current_step_id=NULL,completed_at=CURRENT_TIMESTAMP WHERE id=@id", ("@status", status), ("@id", instanceId)); Audit(c, tenant, instanceId, null, "workflow_" + status, actor, "{}");
        }
        else
        {
            Exec(c, "UPDATE mc_workflow_instances SET current_step_id=@step WHERE id=@id", ("@step", next["id"]), ("@id", instanceId));
            // The new step's "starter" assignment uses the instance's started_by, not whoever
            // advanced the step.
            var starter = Convert.ToString(Scalar(c, "SELECT started_by FROM mc_workflow_instances WHERE id=@id", ("@id", instanceId))) ?? actor;
            CreateStepInstance(c, instanceId, next, starter); Audit(c, tenant, instanceId, null, "step_created", actor, JsonSerializer.Serialize(new { stepId = next["id"] }));
        }
        tx.Commit();
    }
    internal static void RefreshOverdue(SqliteConnection c, string tenant, string module)
    {
        EnsureSchema(c);
        // Only pending or in_progress steps with a due_at in the past change, limited to instances
        // of workflows in this tenant and module. Both sides go through datetime() and are UTC, so
        // the stored "s" format compares correctly.
        Exec(c, "UPDATE mc_workflow_step_instances SET status='overdue' WHERE status IN ('pending','in_progress') AND due_at IS NOT NULL AND datetime(due_at)<datetime('now') AND instance_id IN (SELECT i.id FROM mc_workflow_instances i JOIN mc_workflows w ON w.id=i.workflow_id WHERE i.tenant=@tenant AND w.module=@module)", ("@tenant", tenant), ("@module", module));
    }
    /// <summary>
    /// Appends one event row; stepInstanceId is null for workflow-level events such as
    /// workflow_started or workflow_completed.
    /// </summary>
    internal static void Audit(SqliteConnection c, string tenant, long instanceId, long? stepInstanceId, string type, string actor, string payload)
    => Exec(c, "INSERT INTO mc_workflow_events(tenant,instance_id,step_instance_id,event_type,actor,event_at,payload_json) VALUES(@tenant,@instance,@step,@type,@actor,CURRENT_TIMESTAMP,@payload)", ("@tenant", tenant), ("@instance", instanceId), ("@step", stepInstanceId), ("@type", type), ("@actor", actor), ("@payload", payload));
    private static int Exec(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteNonQuery(); }
    /// <summary>
    /// A query with no row yields 0 instead of null.
    /// </summary>
    private static object? Scalar(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteScalar() ?? 0; }
    /// <summary>
    /// last_insert_rowid() is per connection, so it must run on the same connection right after the
    /// insert.
    /// </summary>
    private static long Insert(SqliteConnection c, string sql, params (string, object?)[] p) { Exec(c, sql, p); return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()")); }
    /// <summary>
    /// Each row maps column names to values, with DBNull turned into null; if a column name
    /// repeats, the later value overwrites the earlier one.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); var output = new List<Dictionary<string, object?>>(); while (r.Read()) { var row = new Dictionary<string, object?>(); for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); output.Add(row); } return output; }
    private static void AddColumn(SqliteConnection c, string table, string name, string definition)
    {
        // Compares column names case-insensitively, and closes the reader before the ALTER runs on
        // the same connection.
        using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA table_info(" + table + ")"; using var r = cmd.ExecuteReader(); var exists=false; while(r.Read()) if(string.Equals(Convert.ToString(r["name"]),name,StringComparison.OrdinalIgnoreCase)){exists=true;break;} r.Close(); if(!exists) Exec(c, $"ALTER TABLE {table} ADD COLUMN {name} {definition}");
    }
    /// <summary>
    /// Reads only the first row, or returns null when there is none.
    /// </summary>
    private static Dictionary<string, object?>? Row(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); if (!r.Read()) return null; var row = new Dictionary<string, object?>(); for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); return row; }
    /// <summary>
    /// Null values are sent as DBNull so SQLite stores NULL.
    /// </summary>
    private static void Add(SqliteCommand cmd, params (string, object?)[] p) { foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value); }
}

/// <summary>
/// Workflow definition with its steps and transitions; transitions refer to steps by StepKey rather
/// than by database id.
/// </summary>
public sealed class WorkflowInput
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TriggerType { get; set; }
    public string? TriggerConfigJson { get; set; }
    public List<WorkflowStepInput>? Steps { get; set; }
    public List<WorkflowTransitionInput>? Transitions { get; set; }
}

public sealed class WorkflowStepInput
{
    public string? StepKey { get; set; }
    public string? Name { get; set; }
    public long ChecklistId { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeValue { get; set; }
    public int SlaMinutes { get; set; }
    public string? SettingsJson { get; set; }
    /// <summary>
    /// StepType defaults to "Checklist" when omitted.
    /// </summary>
    public string StepType { get; set; } = "Checklist";
}

public sealed class WorkflowTransitionInput
{
    /// <summary>
    /// From and to keys name steps by their StepKey.
    /// </summary>
    public string? FromStepKey { get; set; }
    public string? ToStepKey { get; set; }
    public string? Event { get; set; }
    public string? Label { get; set; }
    public string? ConditionJson { get; set; }
}

public sealed class WorkflowStartInput
{
    /// <summary>
    /// Values supplied when a workflow is started.
    /// </summary>
    public string? StartedFor { get; set; }
    public string? ContextJson { get; set; }
}

public sealed class WorkflowActionInput
{
    /// <summary>
    /// Action is the event name that Advance matches against transitions, such as "complete",
    /// "approve" or "reject".
    /// </summary>
    public string? Action { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// StepIndex is null when the error concerns the workflow rather than a particular step.
/// </summary>
public sealed record WorkflowFieldError(string Field, int? StepIndex, string Message);
