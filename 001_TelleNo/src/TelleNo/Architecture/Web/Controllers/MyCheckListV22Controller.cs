/*
 * Serves a JSON API for one tenant and module that reads and maintains knowledge documents,
 * operational memory, a relation graph, notifications, adaptive suggestions and vision events in a
 * SQLite file. Each action opens its own connection, which also ensures the schema, and most read
 * actions first call RefreshDerived. RefreshDerived rebuilds derived rows from answers,
 * executions, checklists, questions and actions, so their counts reflect the latest data. All SQL
 * goes through the small Exec, Scalar, Rows and Insert helpers, which share Add. Add binds @tenant
 * and @module from the request context, so every query stays inside the current tenant and module
 * unless the caller supplies its own values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelleNo.Architecture.Web;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// All actions in this controller sit under this version prefix, and the base class supplies
    /// the tenant, module, user and permission flags they use.
    /// </summary>
    [Route("MyCheckList/api/v22")]
    public sealed class MyCheckListV22Controller : MyCheckListModuleController
    {
        private string Tenant => MyCheckTenant;
        private string Module => MyCheckModule;
        private string UserName => MyCheckUser;
        /// <summary>
        /// Takes the groups from the context first, then the session, and falls back to an empty
        /// string so the later Split never sees null.
        /// </summary>
        private string UserGroups => ContextManager.GetValue("grupousuario") ?? Session("grupousuario") ?? "";
        /// <summary>
        /// Every call returns a new open connection that the caller must dispose, and the schema
        /// check runs on each open before any query.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = new SqliteConnection("Data Source=" + fmychecklistpath());
            c.Open();
            MyCheckListAdvancedSchema.Ensure(c);
            return c;
        }
        [HttpGet("summary")]
        public IActionResult Summary()
        {
            using var c = Open();
            // Derived rows are rebuilt first, so the memory, graph, suggestion, notification and
            // vision counts below include anything the refresh just added.
            RefreshDerived(c);
            return Json(new
            {
                knowledgeDocuments = Count(c, "SELECT COUNT(*) FROM mc_knowledge_documents WHERE tenant=@tenant AND module=@module AND status='active'"),
                operationalMemories = Count(c, "SELECT COUNT(*) FROM mc_operational_memory WHERE tenant=@tenant AND module=@module"),
                graphEdges = Count(c, "SELECT COUNT(*) FROM mc_relation_edges WHERE tenant=@tenant AND module=@module"),
                unreadNotifications = Count(c, "SELECT COUNT(*) FROM mc_notifications WHERE tenant=@tenant AND module=@module AND (user_id='' OR lower(user_id)=lower(@user)) AND status='unread'", ("@user", UserName)),
                pendingAdaptiveSuggestions = Count(c, "SELECT COUNT(*) FROM mc_adaptive_suggestions WHERE tenant=@tenant AND module=@module AND status='proposed'"),
                visionEvents = Count(c, "SELECT COUNT(*) FROM mc_vision_events WHERE tenant=@tenant AND module=@module"),
                proactiveCandidates = Count(c, "SELECT COUNT(*) FROM mc_proactive_candidates WHERE tenant=@tenant AND module=@module AND status='active'")
            });
        }
        [HttpGet("knowledge")]
        public IActionResult Knowledge()
        {
            using var c = Open();
            // Soft-deleted documents are hidden, and the list is ordered by most recently updated
            // with the title breaking ties. The content text is not returned here.
            return Json(Rows(c, "SELECT id,title,document_type,source_reference,status,created_by,created_at,updated_at FROM mc_knowledge_documents WHERE tenant=@tenant AND module=@module AND status<>'deleted' ORDER BY updated_at DESC,title"));
        }
        [HttpPost("knowledge")]
        public IActionResult SaveKnowledge([FromBody] KnowledgeInput input)
        {
            if (!MyCheckIsAdmin) return Forbid();
            if (string.IsNullOrWhiteSpace(input.Title) || string.IsNullOrWhiteSpace(input.Content))
                return BadRequest(new { error = "Informe o título e o conteúdo da referência." });
            using var c = Open();
            // An Id of 0 means a new document. Any other Id is an update, and that update is
            // limited to the current tenant and module.
            if (input.Id == 0)
            {
                // New documents start active, with the type defaulting to procedure and the source
                // reference to an empty string. The returned id comes from last_insert_rowid on
                // this same connection.
                long id = Insert(c, "INSERT INTO mc_knowledge_documents(tenant,module,title,document_type,source_reference,content_text,status,created_by,created_at,updated_at) VALUES(@tenant,@module,@title,@type,@source,@content,'active',@user,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",
                    ("@title", input.Title.Trim()), ("@type", input.DocumentType ?? "procedure"), ("@source", input.SourceReference ?? ""), ("@content", input.Content.Trim()), ("@user", UserName));
                return Json(new { success = true, id });
            }
            // The update leaves status untouched, so editing a deleted document keeps it deleted.
            // Zero changed rows means the id does not exist in this tenant and module, and that
            // returns 404.
            int changed = Exec(c, "UPDATE mc_knowledge_documents SET title=@title,document_type=@type,source_reference=@source,content_text=@content,updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module",
                ("@title", input.Title.Trim()), ("@type", input.DocumentType ?? "procedure"), ("@source", input.SourceReference ?? ""), ("@content", input.Content.Trim()), ("@id", input.Id));
            return changed == 0 ? NotFound() : Json(new { success = true, id = input.Id });
        }
        [HttpDelete("knowledge/{id:long}")]
        public IActionResult DeleteKnowledge(long id)
        {
            if (!MyCheckIsAdmin) return Forbid();
            using var c = Open();
            // Deletion only flips the status to deleted and keeps the row. As a result, Knowledge
            // stops listing it and Summary stops counting it.
            return Exec(c, "UPDATE mc_knowledge_documents SET status='deleted',updated_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module", ("@id", id)) != 0
                ? Json(new { success = true }) : NotFound();
        }
        [HttpGet("memory")]
        public IActionResult Memory()
        {
            using var c = Open();
            RefreshDerived(c);
            // Returns at most 100 entries, with the most frequent first and the latest occurrence
            // breaking ties.
            return Json(Rows(c, "SELECT id,memory_type,title,facts_json,evidence_refs_json,occurrence_count,first_seen_at,last_seen_at FROM mc_operational_memory WHERE tenant=@tenant AND module=@module ORDER BY occurrence_count DESC,last_seen_at DESC LIMIT 100"));
        }
        [HttpGet("graph")]
        public IActionResult Graph()
        {
            using var c = Open();
            RefreshDerived(c);
            var edges = Rows(c, "SELECT source_type,source_id,target_type,target_id,relation_type,weight,evidence_json FROM mc_relation_edges WHERE tenant=@tenant AND module=@module ORDER BY weight DESC LIMIT 250");
            // Nodes come only from the top 250 edges by weight. Distinct on anonymous types
            // compares type and id by value, so a node shared by many edges appears once.
            var nodes = edges.SelectMany(e => new[] { new { type = Convert.ToString(e["source_type"]), id = Convert.ToString(e["source_id"]) }, new { type = Convert.ToString(e["target_type"]), id = Convert.ToString(e["target_id"]) } })
                .Distinct().ToList();
            return Json(new { nodes, edges });
        }
        [HttpGet("notifications")]
        public IActionResult Notifications()
        {
            using var c = Open();
            RefreshDerived(c);
            // Rows with an empty user_id go to everyone, and the other rows match the current user
            // case-insensitively. Unread rows come first, then the newest, up to 100.
            return Json(Rows(c, "SELECT id,title,message,severity,source_type,source_id,status,due_at,created_at,read_at,acknowledged_at FROM mc_notifications WHERE tenant=@tenant AND module=@module AND (user_id='' OR lower(user_id)=lower(@user)) ORDER BY CASE status WHEN 'unread' THEN 0 ELSE 1 END,created_at DESC LIMIT 100", ("@user", UserName)));
        }
        [HttpPost("notifications/{id:long}/acknowledge")]
        public IActionResult Acknowledge(long id)
        {
            using var c = Open();
            // COALESCE keeps an existing read time. A broadcast row is a single shared row, so
            // acknowledging it changes its status for every user who sees it.
            int changed = Exec(c, "UPDATE mc_notifications SET status='acknowledged',read_at=COALESCE(read_at,CURRENT_TIMESTAMP),acknowledged_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND (user_id='' OR lower(user_id)=lower(@user))", ("@id", id), ("@user", UserName));
            return changed == 0 ? NotFound() : Json(new { success = true });
        }
        [HttpGet("adaptive")]
        public IActionResult Adaptive()
        {
            using var c = Open();
            RefreshDerived(c);
            return Json(Rows(c, "SELECT id,checklist_logical_id,field_key,suggestion_type,title,rationale,facts_json,status,created_at,reviewed_by,reviewed_at FROM mc_adaptive_suggestions WHERE tenant=@tenant AND module=@module ORDER BY created_at DESC LIMIT 100"));
        }
        [HttpPost("adaptive/{id:long}/review")]
        public IActionResult ReviewAdaptive(long id, [FromBody] AdaptiveReviewInput input)
        {
            if (!MyCheckIsAdmin) return Forbid();
            // A missing Accepted value binds to false, so that request is recorded as rejected.
            string status = input.Accepted ? "accepted" : "rejected";
            using var c = Open();
            // The status='proposed' condition makes a review happen once, so a second review of
            // the same id changes 0 rows and returns 400.
            int changed = Exec(c, "UPDATE mc_adaptive_suggestions SET status=@status,reviewed_by=@user,reviewed_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND module=@module AND status='proposed'", ("@status", status), ("@user", UserName), ("@id", id));
            return changed == 0 ? BadRequest(new { error = "A sugestão já foi revisada ou não existe." })
                : Json(new { success = true, status, message = "A revisão não altera automaticamente nenhum checklist publicado." });
        }
        [HttpGet("vision-events")]
        public IActionResult VisionEvents()
        {
            using var c = Open();
            return Json(Rows(c, "SELECT id,execution_id,question_id,evidence_id,event_type,suggested_compliance,confidence,facts_json,requires_confirmation,status,created_at,confirmed_by,confirmed_at FROM mc_vision_events WHERE tenant=@tenant AND module=@module ORDER BY created_at DESC LIMIT 100"));
        }
        /// <summary>
        /// Runs every derivation for the current tenant and module on each call and writes into the
        /// derived tables. INSERT OR IGNORE skips rows that break a table constraint, and the
        /// memory step upserts instead.
        /// </summary>
        void RefreshDerived(SqliteConnection c)
        {
            // Groups nonconformity answers by checklist logical id and field key and keeps groups
            // with at least two. For example, three nonconformities on one field give memory_key
            // 'nc:<logical>:<field>' with occurrence_count 3. On conflict, the counts, facts and
            // last_seen_at are refreshed while first_seen_at keeps its original value.
            Exec(c, @"INSERT INTO mc_operational_memory(tenant,module,memory_key,memory_type,title,facts_json,evidence_refs_json,occurrence_count,first_seen_at,last_seen_at,updated_at)
SELECT e.tenant,ch.module,'nc:'||ch.logical_id||':'||q.field_key,'recurrent_nonconformity','Desvio recorrente: '||q.label,json_object('checklist',ch.name,'fieldKey',q.field_key,'nonconformities',COUNT(*)),json_object('sources','mc_answers,mc_executions'),COUNT(*),MIN(COALESCE(a.answered_at,e.started_at)),MAX(COALESCE(a.answered_at,e.started_at)),CURRENT_TIMESTAMP
FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id JOIN mc_questions q ON q.id=a.question_id WHERE e.tenant=@tenant AND ch.module=@module AND a.is_nonconformity=1 GROUP BY e.tenant,ch.module,ch.logical_id,q.field_key,q.label HAVING COUNT(*)>=2
ON CONFLICT(tenant,module,memory_key) DO UPDATE SET facts_json=excluded.facts_json,occurrence_count=excluded.occurrence_count,last_seen_at=excluded.last_seen_at,updated_at=CURRENT_TIMESTAMP");
            // Writes one "contains" edge per checklist logical id and question field key. The
            // tenant comes from the checklist, so a checklist never executed still gets edges.
            Exec(c, @"INSERT OR IGNORE INTO mc_relation_edges(tenant,module,source_type,source_id,target_type,target_id,relation_type,weight,evidence_json,created_at,updated_at)
SELECT ch.tenant,ch.module,'checklist',ch.logical_id,'question',q.field_key,'contains',1,json_object('checklistVersion',ch.version),CURRENT_TIMESTAMP,CURRENT_TIMESTAMP FROM mc_checklists ch JOIN mc_questions q ON q.checklist_id=ch.id LEFT JOIN mc_executions e ON e.checklist_id=ch.id WHERE ch.tenant=@tenant AND ch.module=@module GROUP BY ch.logical_id,q.field_key");
            // Uses the same grouping and threshold as the memory step. Because existing rows are
            // ignored and not updated, a suggestion keeps the nonconformity count it had when it
            // was first created.
            Exec(c, @"INSERT OR IGNORE INTO mc_adaptive_suggestions(tenant,module,checklist_logical_id,field_key,suggestion_type,title,rationale,facts_json,status,created_at)
SELECT e.tenant,ch.module,ch.logical_id,q.field_key,'increase_attention','Revisar item recorrente: '||q.label,'O item acumulou duas ou mais não conformidades. A sugestão exige revisão humana e não altera o checklist.',json_object('nonconformities',COUNT(*),'question',q.label),'proposed',CURRENT_TIMESTAMP FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id JOIN mc_questions q ON q.id=a.question_id WHERE e.tenant=@tenant AND ch.module=@module AND a.is_nonconformity=1 GROUP BY e.tenant,ch.module,ch.logical_id,q.field_key,q.label HAVING COUNT(*)>=2");
            // An open action with a non-empty due_at that is already in the past produces an
            // unread notification for its assigned user, or for everyone when none is assigned.
            // Only critical priority maps to critical severity, and every other priority maps to
            // warning.
            Exec(c, @"INSERT OR IGNORE INTO mc_notifications(tenant,module,user_id,title,message,severity,source_type,source_id,status,due_at,created_at)
SELECT tenant,module,COALESCE(assigned_user,''),'Ação vencida: '||title,'O prazo do plano de ação terminou e ele continua aberto.',CASE priority WHEN 'critical' THEN 'critical' ELSE 'warning' END,'action',CAST(id AS TEXT),'unread',due_at,CURRENT_TIMESTAMP FROM mc_actions WHERE tenant=@tenant AND module=@module AND status NOT IN('completed','closed') AND due_at<>'' AND datetime(due_at)<datetime('now')");
            // This step runs only for users who can manage the application, and only when the
            // checklist table has the overdue_minutes column that the query below reads.
            if (MyCheckCanManageApplication && HasColumn(c, "mc_checklists", "overdue_minutes"))
            {
                HashSet<string> profiles;
                // If profiles fail to load, the code falls back to an empty case-insensitive set,
                // so the access check runs without profiles and this refresh still completes.
                try { profiles = MyCheckListAccessService.LoadProfiles(fconexaop(), Tenant, UserName); }
                catch { profiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
                // Groups may be separated by commas or semicolons. Empty pieces are dropped and
                // each name is trimmed.
                var groups = UserGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A run is overdue when started_at plus overdue_minutes has passed. For example, a
                // run started at 10:00 with 30 minutes has overdue_at 10:30 and is picked up after
                // that. Runs with no limit or a limit of zero are excluded.
                var runs = Rows(c, @"SELECT ch.*,e.id execution_id,e.started_at,datetime(e.started_at,'+'||ch.overdue_minutes||' minutes') overdue_at FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id
WHERE e.tenant=@tenant AND ch.module=@module AND e.status='in_progress' AND COALESCE(ch.overdue_minutes,0)>0
AND datetime(e.started_at,'+'||ch.overdue_minutes||' minutes')<datetime('now')");
                // Each accessible overdue run creates a notification addressed to the current user
                // only, with the execution id as the source.
                foreach (var x in runs.Where(x => MyCheckListAccessService.CanAccess(x, true, UserName, groups, profiles)))
                    Exec(c, "INSERT OR IGNORE INTO mc_notifications(tenant,module,user_id,title,message,severity,source_type,source_id,status,due_at,created_at)\nVALUES(@tenant,@module,@user,@title,'O prazo definido terminou e esta execução continua aberta.','warning','execution_overdue',@source,'unread',@due,CURRENT_TIMESTAMP)",
                        ("@user", UserName), ("@title", "Checklist em atraso: " + Convert.ToString(x["name"])), ("@source", Convert.ToString(x["execution_id"])), ("@due", x["overdue_at"]));
            }
            // Only answers that have a positive evidence id and a non-empty AI provider become
            // vision events. A user-confirmed answer is stored as confirmed, with the executor and
            // answer time, and needs no further confirmation. Every other answer is stored as
            // observed and needs confirmation.
            Exec(c, @"INSERT OR IGNORE INTO mc_vision_events(tenant,module,execution_id,question_id,evidence_id,event_type,suggested_compliance,confidence,facts_json,requires_confirmation,status,created_at,confirmed_by,confirmed_at)
SELECT e.tenant,ch.module,e.id,a.question_id,a.evidence_id,'checklist_photo_analysis',a.ai_suggested_compliance,a.ai_confidence,COALESCE(a.ai_facts_json,'[]'),CASE WHEN COALESCE(a.confirmed_by_user,0)=1 THEN 0 ELSE 1 END,CASE WHEN COALESCE(a.confirmed_by_user,0)=1 THEN 'confirmed' ELSE 'observed' END,COALESCE(a.answered_at,e.completed_at,e.started_at),CASE WHEN COALESCE(a.confirmed_by_user,0)=1 THEN e.executor ELSE NULL END,CASE WHEN COALESCE(a.confirmed_by_user,0)=1 THEN COALESCE(a.answered_at,e.completed_at) ELSE NULL END FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE e.tenant=@tenant AND ch.module=@module AND a.evidence_id IS NOT NULL AND a.evidence_id>0 AND COALESCE(a.ai_provider,'')<>''");
        }
        /// <summary>
        /// Scalar turns a null result into 0, so an empty result counts as zero here.
        /// </summary>
        int Count(SqliteConnection c, string sql, params (string,object)[] p) => Convert.ToInt32(Scalar(c, sql, p));
        bool HasColumn(SqliteConnection c, string table, string column)
            => Rows(c, "PRAGMA table_info(" + table + ")").Any(x => string.Equals(Convert.ToString(x["name"]), column, StringComparison.OrdinalIgnoreCase));
        int Exec(SqliteConnection c, string sql, params (string,object)[] p)
        {
            using var cmd = c.CreateCommand(); cmd.CommandText=sql; Add(cmd,p); return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// The insert and the rowid lookup must run on the same connection, because
        /// last_insert_rowid is tracked per connection.
        /// </summary>
        long Insert(SqliteConnection c, string sql, params (string,object)[] p) { Exec(c,sql,p); return Convert.ToInt64(Scalar(c,"SELECT last_insert_rowid()")); }
        object Scalar(SqliteConnection c, string sql, params (string,object)[] p)
        {
            using var cmd=c.CreateCommand(); cmd.CommandText=sql; Add(cmd,p); return cmd.ExecuteScalar()??0;
        }
        List<Dictionary<string,object?>> Rows(SqliteConnection c, string sql, params (string,object)[] p)
        {
            using var cmd=c.CreateCommand(); cmd.CommandText=sql; Add(cmd,p); using var r=cmd.ExecuteReader(); var result=new List<Dictionary<string,object?>>();
            // Each row maps column names to values, with database NULL turned into null. If two
            // columns share a name, the later one overwrites the earlier one.
            while(r.Read()){var row=new Dictionary<string,object?>(); for(int i=0;i<r.FieldCount;i++) row[r.GetName(i)] = r.IsDBNull(i)?null:r.GetValue(i); result.Add(row);}
            return result;
        }
        void Add(SqliteCommand cmd,params (string n,object v)[] p)
        {
            // Caller parameter names are compared case-insensitively, so a caller-supplied @tenant
            // or @module replaces the defaults.
            var provided = p.Select(x => x.n).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The check is a plain substring test on the SQL text, so any occurrence of @tenant or
            // @module causes these values to be bound.
            if (cmd.CommandText.Contains("@tenant", StringComparison.OrdinalIgnoreCase) && !provided.Contains("@tenant")) cmd.Parameters.AddWithValue("@tenant", Tenant);
            if (cmd.CommandText.Contains("@module", StringComparison.OrdinalIgnoreCase) && !provided.Contains("@module")) cmd.Parameters.AddWithValue("@module", Module);
            // Null values are sent as DBNull, which SQLite stores as NULL.
            foreach(var item in p) cmd.Parameters.AddWithValue(item.n, item.v ?? DBNull.Value);
        }
    }
    /// <summary>
    /// An Id of 0, which is also the default when the body omits it, asks SaveKnowledge to insert.
    /// Title and Content must be non-blank, and both are trimmed before they are stored.
    /// </summary>
    public sealed class KnowledgeInput { public long Id { get; set; } public string? Title { get; set; } public string? DocumentType { get; set; } public string? SourceReference { get; set; } public string? Content { get; set; } }
    /// <summary>
    /// True stores accepted and false stores rejected, and neither outcome changes any published
    /// checklist.
    /// </summary>
    public sealed class AdaptiveReviewInput { public bool Accepted { get; set; } }
}
