/*
 * Serves a JSON HTTP API for checklist workflows kept in a SQLite file: defining them, publishing
 * them, starting instances and acting on step tasks. Each action opens its own connection through
 * Open, which also ensures the schema. Definitions, instances and checklists are looked up by the
 * tenant (Empresa) and module (Modulo) of the current request. Administrators can read and save
 * definitions, publish them and start instances. Everyone else only sees and acts on step
 * instances that IsTaskAssigned matches. A definition can be edited only while it is a draft, and
 * only published definitions can start. Moving past a decided step is handed to
 * MyCheckListWorkflowEngine.Advance.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Every action route is relative to this prefix, so publishing definition 5 is POST
    /// MyCheckList/api/workflows/5/publish.
    /// </summary>
    [Route("MyCheckList/api/workflows")]
    public sealed class MyCheckListWorkflowController : MyCheckListModuleController
    {
        /// <summary>
        /// Each context value falls back in order through the context manager and then the session,
        /// ending at an empty string so SQL parameters get text instead of null.
        /// </summary>
        private string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
        /// <summary>
        /// The login also falls back to the authenticated identity name before giving up with an
        /// empty string.
        /// </summary>
        private string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
        /// <summary>
        /// Modulo has no session fallback and uses the "modulo" query value instead, which becomes
        /// an empty string when the parameter is absent.
        /// </summary>
        private string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
        /// <summary>
        /// Holds a comma-separated list of groups, which IsTaskAssigned splits and compares without
        /// regard to case.
        /// </summary>
        private string UserGroups => ContextManager.GetValue("grupousuario") ?? Session("grupousuario") ?? "";
        private bool IsAdmin => MyCheckCanManageApplication;
        /// <summary>
        /// Each caller owns the returned connection and disposes it. EnsureSchema runs on every
        /// open so the workflow tables exist before the first query.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = new SqliteConnection("Data Source=" + fmychecklistpath()); c.Open();
            MyCheckListWorkflowEngine.EnsureSchema(c);
            return c;
        }
        [HttpGet("")]
        public IActionResult Overview()
        {
            using var c = Open();
            // Runs before the task query so that steps past their deadline already carry the
            // overdue status that the query filters and sorts on.
            MyCheckListWorkflowEngine.RefreshOverdue(c, Empresa, Modulo);
            // COUNT(DISTINCT) is needed because the two LEFT JOINs multiply rows. For example, 3
            // steps and 4 instances give 12 joined rows, but the counts still come out as 3 and 4.
            var definitions = Rows(c,
            @"SELECT w.*,COUNT(DISTINCT s.id) step_count,COUNT(DISTINCT i.id) instance_count
            FROM mc_workflows w LEFT JOIN mc_workflow_steps s ON s.workflow_id=w.id LEFT JOIN mc_workflow_instances i ON i.workflow_id=w.id
            WHERE w.tenant=@tenant AND w.module=@module GROUP BY w.id ORDER BY w.updated_at DESC",
            ("@tenant", Empresa), ("@module", Modulo));
            // Keeps only the 100 highest instance ids. The LEFT JOIN keeps instances that have no
            // current step, and those show a null step name.
            var instances = Rows(c,
            @"SELECT i.*,w.name workflow_name,s.name current_step_name,s.step_type current_step_type
            FROM mc_workflow_instances i JOIN mc_workflows w ON w.id=i.workflow_id LEFT JOIN mc_workflow_steps s ON s.id=i.current_step_id
            WHERE i.tenant=@tenant AND w.module=@module ORDER BY i.id DESC LIMIT 100",
            ("@tenant", Empresa), ("@module", Modulo));
            // Selects only open step instances. Overdue ones come first, then the rest by due_at
            // ascending, where SQLite places null deadlines before dated ones.
            var tasks = Rows(c,
            @"SELECT si.id step_instance_id,si.instance_id,si.status,si.assigned_user,si.assigned_group,si.assigned_profile,si.due_at,
            s.name step_name,s.step_type,s.checklist_id,w.name workflow_name,i.started_at
            FROM mc_workflow_step_instances si JOIN mc_workflow_instances i ON i.id=si.instance_id JOIN mc_workflow_steps s ON s.id=si.step_id JOIN mc_workflows w ON w.id=i.workflow_id
            WHERE i.tenant=@tenant AND w.module=@module AND si.status IN ('pending','in_progress','overdue') ORDER BY CASE si.status WHEN 'overdue' THEN 0 ELSE 1 END,si.due_at",
            ("@tenant", Empresa), ("@module", Modulo));
            // The filter runs in memory after the query, so IsTaskAssigned may query profiles once
            // for each task that names a profile.
            if (!IsAdmin)
                tasks = tasks.Where(IsTaskAssigned).ToList();
            return Json(new { definitions = IsAdmin ? definitions : new List<Dictionary<string, object>>(), instances = IsAdmin ? instances : new List<Dictionary<string, object>>(), tasks, canManage = IsAdmin });
        }
        [HttpGet("{id:long}")]
        public IActionResult Get(long id)
        {
            if (!IsAdmin)
                return Forbid();
            using var c = Open();
            // Tenant and module are checked only on the definition. The step and transition
            // queries below filter by workflow_id alone and rely on this check.
            var d = Row(c, "SELECT * FROM mc_workflows WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            if (d == null)
                return NotFound();
            var s = Rows(c, "SELECT * FROM mc_workflow_steps WHERE workflow_id=@id ORDER BY sort_order,id", ("@id", id));
            // Joins both step rows so the client receives step keys instead of ids. Because these
            // are inner joins, a transition whose step ids match no step row is left out.
            var t = Rows(c, "SELECT t.*,f.step_key from_step_key,d.step_key to_step_key FROM mc_workflow_transitions t JOIN mc_workflow_steps f ON f.id=t.from_step_id JOIN mc_workflow_steps d ON d.id=t.to_step_id WHERE t.workflow_id=@id ORDER BY t.sort_order,t.id", ("@id", id));
            return Json(new { d, steps = s, transitions = t });
        }
        [HttpPost("")]
        public IActionResult Save([FromBody] WorkflowInput input)
        {
            if (!IsAdmin)
                return Forbid();
            try
            {
                // Catches a body that did not bind and model-state errors before field validation,
                // which assumes a non-null input.
                if (input == null || !ModelState.IsValid)
                    return BadRequest(new { error = "Os dados do workflow são inválidos. Revise os campos e tente novamente." });

                // When validation fails, all field errors are returned together under "fields" so
                // the client can mark each one.
                var validationErrors = ValidateWorkflow(input);
                if (validationErrors.Count > 0)
                    return BadRequest(new { error = "Revise os campos indicados antes de salvar o workflow.", fields = validationErrors });

                using var c = Open();
                var id = SaveDefinition(c, Empresa, Modulo, Usuario, input);
                return Json(new { success = true, id });
            }
            catch (SqliteException ex)
            {
                // The log line carries the request trace id, tenant, module, user and SQLite error
                // code, so the 500 response can be matched to it.
                grava_log("Erro SQLite ao salvar workflow",
                    $"request={HttpContext.TraceIdentifier}; empresa={Empresa}; modulo={Modulo}; usuario={Usuario}; codigo={ex.SqliteErrorCode}; {ex}", "");
                return StatusCode(500, new { error = $"Não foi possível salvar o workflow no banco (SQLite {ex.SqliteErrorCode}).", detail = ex.Message });
            }
            catch (System.InvalidOperationException ex) when (ex.Message == "Somente workflow em rascunho pode ser alterado.")
            {
                return BadRequest(new { error = ex.Message });
            }
            catch (System.Exception ex)
            {
                grava_log("Erro ao salvar workflow",
                    $"request={HttpContext.TraceIdentifier}; empresa={Empresa}; modulo={Modulo}; usuario={Usuario}; {ex}", "");
                return StatusCode(500, new { error = "Não foi possível salvar o workflow. Consulte o log técnico para o detalhe.", detail = ex.Message });
            }
        }

        /// <summary>
        /// An id of 0 inserts a new draft at version 1. Any other id updates the row only if it
        /// belongs to the tenant and module and is still a draft, and throws otherwise. Existing
        /// steps and transitions are then deleted and inserted again, so step ids change on every
        /// save. Any exception before Commit disposes the transaction without committing it, so
        /// nothing is written.
        /// </summary>
        internal static long SaveDefinition(SqliteConnection c, string tenant, string module, string user, WorkflowInput input)
        {
            using var tr = c.BeginTransaction();
            long id = input.Id;
            if (id == 0)
            {
                id = Insert(c,
                    @"INSERT INTO mc_workflows(tenant,module,name,description,status,version,trigger_type,trigger_config_json,created_by,created_at,updated_at)
                VALUES(@tenant,@module,@name,@description,'draft',1,@trigger,@triggerConfig,@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
                    ("@tenant", tenant), ("@module", module), ("@name", input.Name.Trim()), ("@description", input.Description ?? ""),
                    ("@trigger", input.TriggerType ?? "manual"), ("@triggerConfig", input.TriggerConfigJson ?? "{}"), ("@user", user));
            }
            else
            {
                // Exec returns the number of changed rows, so 0 means the definition was not found
                // in this tenant and module or is no longer a draft.
                if (Exec(c,
                        "UPDATE mc_workflows SET name=@name,description=@description,trigger_type=@trigger,trigger_config_json=@triggerConfig,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'",
                        ("@name", input.Name.Trim()), ("@description", input.Description ?? ""), ("@trigger", input.TriggerType ?? "manual"),
                        ("@triggerConfig", input.TriggerConfigJson ?? "{}"), ("@id", id), ("@tenant", tenant), ("@module", module)) == 0)
                    throw new System.InvalidOperationException("Somente workflow em rascunho pode ser alterado.");
                // Transitions are removed before steps because transitions point at step ids.
                Exec(c, "DELETE FROM mc_workflow_transitions WHERE workflow_id=@id", ("@id", id));
                Exec(c, "DELETE FROM mc_workflow_steps WHERE workflow_id=@id", ("@id", id));
            }

            // Maps each trimmed step key, ignoring case, to its newly inserted row id so
            // transitions can be turned from keys into ids. A key that appears twice keeps the
            // later id, which is why validation rejects duplicates.
            var keys = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
            // The sort order follows the list position, so steps get 0, 1, 2 and so on. The
            // counter is reset to 0 for transitions.
            int h = 0;
            foreach (var st in input.Steps)
            {
                // A missing name falls back to the key, a ChecklistId of 0 is stored as NULL, and
                // a negative SLA is clamped, so -5 is stored as 0.
                var sid = Insert(c,
                    @"INSERT INTO mc_workflow_steps(workflow_id,step_key,name,step_type,sort_order,checklist_id,assignee_type,assignee_value,sla_minutes,settings_json)
                VALUES(@workflow,@key,@name,@type,@sort,@checklist,@assigneeType,@assigneeValue,@sla,@settings)",
                    ("@workflow", id), ("@key", st.StepKey.Trim()), ("@name", st.Name ?? st.StepKey), ("@type", st.StepType),
                    ("@sort", h++), ("@checklist", st.ChecklistId == 0 ? null : st.ChecklistId), ("@assigneeType", st.AssigneeType ?? "starter"),
                    ("@assigneeValue", st.AssigneeValue ?? ""), ("@sla", System.Math.Max(0, st.SlaMinutes)), ("@settings", st.SettingsJson ?? "{}"));
                keys[st.StepKey.Trim()] = sid;
            }
            h = 0;
            // A null transition list counts as empty, so a workflow may be saved with steps and no
            // transitions at all.
            foreach (var tr2 in input.Transitions ?? new List<WorkflowTransitionInput>())
            {
                // TryGetValue leaves the id at 0 when the key is absent. Save relies on
                // ValidateWorkflow having already rejected unknown endpoints.
                keys.TryGetValue(tr2.FromStepKey ?? "", out var from);
                keys.TryGetValue(tr2.ToStepKey ?? "", out var to);
                Exec(c,
                    @"INSERT INTO mc_workflow_transitions(workflow_id,from_step_id,to_step_id,event,label,condition_json,sort_order) VALUES(@workflow,@from,@to,@event,@label,@condition,@sort)",
                    ("@workflow", id), ("@from", from), ("@to", to), ("@event", tr2.Event ?? "complete"), ("@label", tr2.Label ?? ""), ("@condition", tr2.ConditionJson ?? "{}"), ("@sort", h++));
            }
            tr.Commit();
            return id;
        }

        /// <summary>
        /// Collects every field error instead of stopping at the first one. Each error is keyed by
        /// a JSON path such as "steps[2].stepKey", with the step index or null for workflow-level
        /// and transition errors. It returns early only when there are no steps, because the step
        /// loops below need them.
        /// </summary>
        private List<WorkflowFieldError> ValidateWorkflow(WorkflowInput input)
        {
            var errors = new List<WorkflowFieldError>();
            if (string.IsNullOrWhiteSpace(input.Name))
                errors.Add(new WorkflowFieldError("name", null, "Informe o nome do workflow."));

            // Triggers match without regard to case, and a null trigger counts as "manual", the
            // same default SaveDefinition stores.
            var triggers = new HashSet<string>(new[] { "manual", "checklist_completed", "nonconformity", "action_created", "schedule", "iot_event", "vision_event", "api" }, System.StringComparer.OrdinalIgnoreCase);
            if (!triggers.Contains(input.TriggerType ?? "manual"))
                errors.Add(new WorkflowFieldError("triggerType", null, "Selecione um gatilho de início válido."));

            if (input.Steps == null || input.Steps.Count == 0)
            {
                errors.Add(new WorkflowFieldError("steps", null, "Adicione ao menos uma etapa."));
                return errors;
            }

            // Step types and assignee types are compared exactly, so "approval" fails even though
            // "Approval" passes.
            var stepTypes = new HashSet<string>(new[] { "Checklist", "Approval", "ActionReview" }, System.StringComparer.Ordinal);
            var assigneeTypes = new HashSet<string>(new[] { "starter", "user", "group", "profile", "any" }, System.StringComparer.Ordinal);
            var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < input.Steps.Count; i++)
            {
                var step = input.Steps[i];
                // Messages name the step by its trimmed name, or by its 1-based position when the
                // name is blank, so index 0 becomes "Etapa 1".
                var stepName = string.IsNullOrWhiteSpace(step.Name) ? $"Etapa {i + 1}" : step.Name.Trim();
                var key = (step.StepKey ?? "").Trim();
                if (string.IsNullOrWhiteSpace(step.Name))
                    errors.Add(new WorkflowFieldError($"steps[{i}].name", i, $"Informe o nome da etapa {i + 1}."));
                if (string.IsNullOrWhiteSpace(key))
                    errors.Add(new WorkflowFieldError($"steps[{i}].stepKey", i, $"A etapa {stepName} está sem identificação interna."));
                else if (!keys.Add(key))
                    errors.Add(new WorkflowFieldError($"steps[{i}].stepKey", i, $"A etapa {stepName} está duplicada."));

                if (!stepTypes.Contains(step.StepType))
                    errors.Add(new WorkflowFieldError($"steps[{i}].stepType", i, $"Selecione um tipo válido para a etapa {stepName}."));

                // The published check runs only for Checklist steps with a positive id, and each
                // check opens a separate connection.
                if (step.StepType == "Checklist" && step.ChecklistId <= 0)
                    errors.Add(new WorkflowFieldError($"steps[{i}].checklistId", i, $"Selecione o checklist da etapa {stepName}."));
                else if (step.StepType == "Checklist" && !PublishedChecklistExists(step.ChecklistId))
                    errors.Add(new WorkflowFieldError($"steps[{i}].checklistId", i, $"O checklist selecionado para a etapa {stepName} não está publicado neste aplicativo."));

                // A null assignee type counts as "starter", matching the SaveDefinition default.
                // "starter" and "any" need no assignee value.
                var assigneeType = step.AssigneeType ?? "starter";
                if (!assigneeTypes.Contains(assigneeType))
                {
                    errors.Add(new WorkflowFieldError($"steps[{i}].assigneeType", i, $"Selecione um modo de responsável válido para a etapa {stepName}."));
                }
                else if (assigneeType is "user" or "group" or "profile")
                {
                    if (string.IsNullOrWhiteSpace(step.AssigneeValue))
                        errors.Add(new WorkflowFieldError($"steps[{i}].assigneeValue", i, $"Selecione o responsável da etapa {stepName}."));
                    else if (!AssignmentExists(assigneeType, step.AssigneeValue.Trim()))
                        errors.Add(new WorkflowFieldError($"steps[{i}].assigneeValue", i, $"O responsável selecionado para a etapa {stepName} não pertence à empresa atual."));
                }

                // Rejects negative SLAs here, even though SaveDefinition would clamp them to 0.
                if (step.SlaMinutes < 0)
                    errors.Add(new WorkflowFieldError($"steps[{i}].slaMinutes", i, $"O prazo da etapa {stepName} não pode ser negativo."));
            }

            // Transition endpoints must name a non-empty step key. Matching ignores case, but the
            // transition keys themselves are looked up as given.
            var knownKeys = input.Steps.Select(x => (x.StepKey ?? "").Trim()).Where(x => x.Length > 0).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < (input.Transitions?.Count ?? 0); i++)
            {
                var transition = input.Transitions[i];
                if (!knownKeys.Contains(transition.FromStepKey ?? ""))
                    errors.Add(new WorkflowFieldError($"transitions[{i}].fromStepKey", null, $"Selecione uma etapa de origem válida na transição {i + 1}."));
                if (!knownKeys.Contains(transition.ToStepKey ?? ""))
                    errors.Add(new WorkflowFieldError($"transitions[{i}].toStepKey", null, $"Selecione uma etapa de destino válida na transição {i + 1}."));
            }

            return errors;
        }

        /// <summary>
        /// Counts published checklists in the current tenant and module on a connection of its own,
        /// so validation does not share Save's connection.
        /// </summary>
        private bool PublishedChecklistExists(long checklistId)
        {
            using var c = Open();
            return System.Convert.ToInt32(Scalar(c,
                "SELECT COUNT(*) FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='published'",
                ("@id", checklistId), ("@tenant", Empresa), ("@module", Modulo))) > 0;
        }

        /// <summary>
        /// Users are matched against the trimmed "Nome" column of the administrator user table,
        /// ignoring case. Groups and profiles are found with literal SQL on their own connections,
        /// with each single quote doubled, so O'Neil becomes O''Neil.
        /// </summary>
        private bool AssignmentExists(string type, string value)
        {
            if (type == "user")
            {
                var users = ObtenhaClientesDatatableUsuariosAdministradores(Empresa);
                return users != null && users.Rows.Cast<DataRow>().Any(r => string.Equals(System.Convert.ToString(r["Nome"])?.Trim(), value, System.StringComparison.OrdinalIgnoreCase));
            }

            var tenant = Empresa.Replace("'", "''");
            var safe = value.Replace("'", "''");
            var sql = type == "group"
                ? $"SELECT 1 FROM grupos WHERE empresa='{tenant}' AND nome='{safe}' LIMIT 1"
                : $"SELECT 1 FROM perfil WHERE empresa='{tenant}' AND perfil='{safe}' LIMIT 1";
            // Group lookups use the connection from fconexaogr and profile lookups the one from
            // fconexaop.
            var connection = type == "group" ? fconexaogr() : fconexaop();
            var data = ExecutaSQLDataTable(sql, connection, "sqlite");
            return data != null && data.Rows.Count > 0;
        }

        [HttpPost("{id:long}/publish")]
        public IActionResult Publish(long id)
        {
            if (!IsAdmin)
                return Forbid();
            using var c = Open();
            if (System.Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_workflow_steps WHERE workflow_id=@id", ("@id", id))) == 0)
                return BadRequest(new { error = "Workflow sem etapas." });
            // The update matches only drafts in this tenant and module, so a second publish of the
            // same id changes no rows and returns 400.
            int n = Exec(c, @"UPDATE mc_workflows SET status='published',published_at=CURRENT_TIMESTAMP,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='draft'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            return n == 0 ? BadRequest(new { error = "Workflow não encontrado ou já publicado." }) : Json(new { success = true });
        }
        [HttpPost("{id:long}/start")]
        public IActionResult Start(long id, [FromBody] WorkflowStartInput input)
        {
            if (!IsAdmin)
                return Forbid();
            using var c = Open();
            var definition = Row(c, @"SELECT * FROM mc_workflows WHERE id=@id AND tenant=@tenant AND module=@module AND status='published'", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            if (definition == null)
                return BadRequest(new { error = "Publique o workflow antes de iniciar." });
            var first = Row(c, "SELECT * FROM mc_workflow_steps WHERE workflow_id=@id ORDER BY sort_order,id LIMIT 1", ("@id", id));
            if (first == null)
                return BadRequest(new { error = "Workflow sem etapas." });
            // The transaction begins after the reads so that the instance row, its first step
            // instance and the start event are committed together or not at all.
            using var tr = c.BeginTransaction();
            var instanceId = Insert(c, @"INSERT INTO mc_workflow_instances(tenant,workflow_id,status,current_step_id,started_by,started_at,context_json) VALUES(@tenant,@workflow,'running',@step,@user,CURRENT_TIMESTAMP,@context)",
                ("@tenant", Empresa), ("@workflow", id), ("@step", first["id"]), ("@user", Usuario), ("@context", input?.ContextJson ?? "{}"));
            MyCheckListWorkflowEngine.CreateStepInstance(c, instanceId, first, Usuario);
            MyCheckListWorkflowEngine.Audit(c, Empresa, instanceId, null, "workflow_started", Usuario, input?.ContextJson ?? "{}");
            tr.Commit();
            return Json(new { success = true, instanceId });
        }
        [HttpGet("instances/{id:long}")]
        public IActionResult Instance(long id)
        {
            using var c = Open();
            var inst = Row(c, "SELECT i.*,w.name workflow_name FROM mc_workflow_instances i JOIN mc_workflows w ON w.id=i.workflow_id WHERE i.id=@id AND i.tenant=@tenant AND w.module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
            if (inst is null)
                return NotFound();
            var steps = Rows(c, "SELECT si.*,s.name step_name,s.step_type,s.checklist_id,s.sort_order FROM mc_workflow_step_instances si JOIN mc_workflow_steps s ON s.id=si.step_id WHERE si.instance_id=@id ORDER BY si.id", ("@id", id));
            if (!IsAdmin && !steps.Any(IsTaskAssigned))
                return Forbid();
            var events = Rows(c, "SELECT * FROM mc_workflow_events WHERE instance_id=@id ORDER BY id", ("@id", id));
            return Json(new { instance = inst, steps, events });
        }
        [HttpPost("instances/{instanceId:long}/steps/{stepInstanceId:long}/act")]
        public IActionResult Act(long instanceId, long stepInstanceId, [FromBody] WorkflowActionInput input)
        {
            using var c = Open();
            var st = Row(c,
                @"SELECT si.*,s.step_type,s.checklist_id,i.tenant,w.module FROM mc_workflow_step_instances si JOIN mc_workflow_steps s ON s.id=si.step_id JOIN mc_workflow_instances i ON i.id=si.instance_id JOIN mc_workflows w ON w.id=i.workflow_id
                WHERE si.id=@step AND si.instance_id=@instance AND i.tenant=@tenant AND w.module=@module", ("@step", stepInstanceId), ("@instance", instanceId), ("@tenant", Empresa), ("@module", Modulo));
            if (st == null)
                return NotFound();
            if (!IsAdmin && !IsTaskAssigned(st))
                return Forbid();
            var type = System.Convert.ToString(st["step_type"]);
            // The action is lowercased, so "Approve" and "approve" are treated the same and
            // Advance receives the lowercase form.
            var action = (input.Action ?? "").ToLowerInvariant();
            if (type == "Checklist" && action == "start")
            {
                // Se a tarefa do workflow já possui uma execução criada, não cria
                // outro bloco na mesma etapa.
                if (st["checklist_execution_id"] != null)
                    return Json(new { success = true, executionId = System.Convert.ToInt64(st["checklist_execution_id"]) });

                // Checks again that the checklist is still published at the moment the task
                // starts, not only when the definition was saved.
                var checklist = Row(c, "SELECT id FROM mc_checklists WHERE id=@id AND tenant=@tenant AND module=@module AND status='published'", ("@id", st["checklist_id"]), ("@tenant", Empresa), ("@module", Modulo));
                if (checklist == null)
                    return BadRequest(new { error = "Checklist da etapa não está publicado." });

                // The new execution starts in progress at question 0 with origin channel
                // 'workflow', owned by the current user.
                var eid = Insert(c,
                    @"INSERT INTO mc_executions(tenant,checklist_id,executor,status,started_at,last_activity_at,current_question,origin_channel,row_version,location) VALUES(@tenant,@checklist,@user,'in_progress',CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,0,'workflow',0,'Workflow')",
                    ("@tenant", Empresa), ("@checklist", st["checklist_id"]), ("@user", Usuario));
                // Linking the execution id here is what makes a repeated start return the same
                // execution through the check above.
                Exec(c, "UPDATE mc_workflow_step_instances SET status='in_progress',started_at=CURRENT_TIMESTAMP,checklist_execution_id=@execution WHERE id=@id", ("@execution", eid), ("@id", stepInstanceId));
                MyCheckListWorkflowEngine.Audit(c, Empresa, instanceId, stepInstanceId, "checklist_started", Usuario, JsonSerializer.Serialize(new { executionId = eid }));
                return Json(new { success = true, executionId = eid });
            }
            // Approval allows approve and reject, and ActionReview also allows complete. Any other
            // type gets an empty list, so every action is refused.
            var allowed = type switch { "Approval" => new[] { "approve", "reject" }, "ActionReview" => new[] { "approve", "reject", "complete" }, _ => System.Array.Empty<string>() };
            if (!allowed.Contains(action))
                return BadRequest(new { error = "Ação inválida para esta etapa." });
            MyCheckListWorkflowEngine.Advance(c, Empresa, instanceId, stepInstanceId, action, Usuario, input.Notes ?? "");
            return Json(new { success = true });
        }
        private bool IsTaskAssigned(Dictionary<string, object> task)
        {
            var user = System.Convert.ToString(task.GetValueOrDefault("assigned_user"));
            var group = System.Convert.ToString(task.GetValueOrDefault("assigned_group"));
            var profile = System.Convert.ToString(task.GetValueOrDefault("assigned_profile"));
            // Matches the current login against a comma-separated user list, ignoring case and
            // blanks, so "u1, U2" matches the login "u2".
            if (!string.IsNullOrWhiteSpace(user) && user.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries).Contains(Usuario, System.StringComparer.OrdinalIgnoreCase))
                return true;
            // Succeeds when any task group is also in the user's own group list, so "g1,g2"
            // against "g2" returns true.
            if (!string.IsNullOrWhiteSpace(group) && group.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries).Intersect(UserGroups.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries), System.StringComparer.OrdinalIgnoreCase).Any())
                return true;
            if (!string.IsNullOrWhiteSpace(profile))
            {
                var tenant = Empresa.Replace("'", "''");
                var securityUser = Usuario.Replace("'", "''");
                // Reads all profiles the user holds in this tenant, with quotes doubled as in
                // AssignmentExists, and compares each one, ignoring case, against the single
                // profile name on the task.
                var profiles = ExecutaSQLDataTable($"SELECT perfil FROM perfil WHERE empresa='{tenant}' AND usuario='{securityUser}'", fconexaop(), "sqlite");
                if (profiles != null && profiles.Rows.Cast<DataRow>().Any(r => string.Equals(System.Convert.ToString(r["perfil"]), profile, System.StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return string.IsNullOrWhiteSpace(user) && string.IsNullOrWhiteSpace(group) && string.IsNullOrWhiteSpace(profile);
        }

        [HttpPost("diagnostics/persistence")]
        public IActionResult PersistenceDiagnostic()
        {
            if (!IsAdmin)
                return Forbid();
            // The Guid in "N" format makes the name unique, and the final delete matches both id
            // and name so it removes only this row.
            var marker = $"__MYCHECK_V220_DIAGNOSTIC_{System.Guid.NewGuid():N}";
            long id = 0;
            try
            {
                using (var c = Open())
                using (var tr = c.BeginTransaction())
                {
                    id = Insert(c, @"INSERT INTO mc_workflows(tenant,module,name,description,status,version,trigger_type,trigger_config_json,created_by,created_at,updated_at) VALUES(@tenant,@module,@name,'Diagnóstico descartável','draft',1,'manual','{}',@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
                        ("@tenant", Empresa), ("@module", Modulo), ("@name", marker), ("@user", Usuario));
                    Insert(c, @"INSERT INTO mc_workflow_steps(workflow_id,step_key,name,step_type,sort_order,assignee_type,assignee_value,sla_minutes,settings_json) VALUES(@workflow,'only_step','Etapa única','Approval',0,'starter','',0,'{}')",
                        ("@workflow", id));
                    tr.Commit();
                }
                using var verify = Open();
                var definition = Row(verify, "SELECT id,name,status FROM mc_workflows WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id), ("@tenant", Empresa), ("@module", Modulo));
                var steps = System.Convert.ToInt32(Scalar(verify, "SELECT COUNT(*) FROM mc_workflow_steps WHERE workflow_id=@id", ("@id", id)));
                var transitions = System.Convert.ToInt32(Scalar(verify, "SELECT COUNT(*) FROM mc_workflow_transitions WHERE workflow_id=@id", ("@id", id)));
                var ok = definition != null && steps == 1 && transitions == 0;
                return Json(new { ok, read = definition != null, savedSteps = steps, savedTransitions = transitions, message = ok ? "Persistência confirmada: workflow de uma etapa e zero transições foi salvo e recarregado." : "A persistência não foi confirmada." });
            }
            catch (SqliteException ex)
            {
                grava_log("Diagnóstico de persistência workflow", $"request={HttpContext.TraceIdentifier}; SQLite {ex.SqliteErrorCode}; {ex}", "");
                return StatusCode(500, new { ok = false, error = $"Falha SQLite {ex.SqliteErrorCode} no diagnóstico." });
            }
            finally
            {
                if (id > 0)
                {
                    using var c = Open();
                    Exec(c, "DELETE FROM mc_workflow_transitions WHERE workflow_id=@id", ("@id", id));
                    Exec(c, "DELETE FROM mc_workflow_steps WHERE workflow_id=@id", ("@id", id));
                    Exec(c, "DELETE FROM mc_workflows WHERE id=@id AND name=@name", ("@id", id), ("@name", marker));
                }
            }
        }
        /// <summary>
        /// Returns the number of rows the statement changed. Save and Publish use this to detect
        /// updates that matched nothing.
        /// </summary>
        static int Exec(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteNonQuery(); }
        /// <summary>
        /// Reads last_insert_rowid on the same connection right after the insert, so it returns the
        /// id of the row that insert created.
        /// </summary>
        static long Insert(SqliteConnection c, string sql, params (string, object?)[] p) { Exec(c, sql, p); using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT last_insert_rowid()"; return (long)(cmd.ExecuteScalar() ?? 0L); }
        /// <summary>
        /// Returns 0 instead of null when the query yields no row, so callers can pass the result
        /// straight to Convert.ToInt32.
        /// </summary>
        static object Scalar(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); return cmd.ExecuteScalar() ?? 0; }
        /// <summary>
        /// Returns the first row, or null when there is none. Callers map that null to 404 or 400.
        /// </summary>
        static Dictionary<string, object>? Row(SqliteConnection c, string sql, params (string, object?)[] p) => Rows(c, sql, p).FirstOrDefault();
        /// <summary>
        /// Each row becomes a dictionary keyed by column name, with database nulls stored as null.
        /// Repeated column names overwrite one another, which is why the joins alias columns such
        /// as step_name and workflow_name.
        /// </summary>
        static List<Dictionary<string, object>> Rows(SqliteConnection c, string sql, params (string, object?)[] p) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; Add(cmd, p); using var r = cmd.ExecuteReader(); var l = new List<Dictionary<string, object>>(); while (r.Read()) { var d = new Dictionary<string, object>(); for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null! : r.GetValue(i); l.Add(d); } return l; }
        /// <summary>
        /// Null values are sent as DBNull, which stores SQL NULL, for example a ChecklistId of 0 in
        /// SaveDefinition.
        /// </summary>
        static void Add(SqliteCommand cmd, params (string, object?)[] p) { foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v ?? System.DBNull.Value); }
    }
}
