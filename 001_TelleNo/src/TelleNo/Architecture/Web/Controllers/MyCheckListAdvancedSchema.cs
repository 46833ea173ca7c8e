/*
 * Brings a SQLite database up to the schema that the checklist, action, copilot, IoT and reporting
 * features read and write. Ensure is the only entry point; it pushes every statement through Exec
 * on the caller's open connection and uses AddColumn for columns on tables that may already exist
 * without them. EnsureIntelligenceViews runs last and drops outdated report views before
 * recreating them. Each step is guarded (IF NOT EXISTS, INSERT OR IGNORE, a column check), so
 * calling Ensure again leaves existing objects and rows alone. No transaction is opened here, so a
 * failure partway through keeps the steps already run.
 */
using System; using System.Collections.Generic; using System.Net; using System.Security.Cryptography; using System.Text; using TelleNo.Architecture.Web.Controllers; using Microsoft.AspNetCore.Http; using Microsoft.Data.Sqlite;
namespace TelleNo.Architecture.Web.Controllers{
/// <summary>
/// Ensure must run on an open connection, and its step order matters: tables, then indexes and the
/// trigger, then added columns, then the logical_id backfill and flag seeding, then views. The
/// views reference columns added further down, so those columns must exist first.
/// </summary>
internal static class MyCheckListAdvancedSchema{ internal static void Ensure(SqliteConnection c){
// Every table here uses CREATE TABLE IF NOT EXISTS, so changing a column list in this batch has no
// effect on a database where the table already exists; new columns for existing installs go
// through AddColumn below. The UNIQUE constraints give each table a natural key, such as tenant,
// module and flag_name for flags, which lets INSERT OR IGNORE stay idempotent. Timestamps are
// stored as TEXT and compared through SQLite datetime() and julianday() in the views. The catalog
// and template tables carry no tenant column, so they are shared across tenants. The batch runs as
// one command with an empty parameter array.
Exec(c,@"CREATE TABLE IF NOT EXISTS mc_feature_flags(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,flag_name TEXT NOT NULL,enabled INTEGER NOT NULL DEFAULT 1,updated_by TEXT,updated_at TEXT,UNIQUE(tenant,module,flag_name));
CREATE TABLE IF NOT EXISTS mc_checklist_assignments(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,checklist_logical_id TEXT NOT NULL,checklist_version_id INTEGER,subject_type TEXT NOT NULL,subject_value TEXT NOT NULL,assignment_mode TEXT NOT NULL DEFAULT 'any',valid_from TEXT NOT NULL,valid_to TEXT,is_active INTEGER NOT NULL DEFAULT 1,created_by TEXT,created_at TEXT);
CREATE TABLE IF NOT EXISTS mc_ai_reference_media(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,checklist_logical_id TEXT NOT NULL,checklist_version_id INTEGER NOT NULL,field_key TEXT NOT NULL,media_url TEXT NOT NULL,reference_kind TEXT NOT NULL,caption TEXT,sort_order INTEGER NOT NULL DEFAULT 0,created_by TEXT,created_at TEXT,is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS mc_actions(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,execution_id INTEGER,answer_id INTEGER,title TEXT NOT NULL,description TEXT,status TEXT NOT NULL DEFAULT 'open',priority TEXT,assigned_user TEXT,assigned_group TEXT,due_at TEXT,completed_at TEXT,reopened_at TEXT,created_by TEXT,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_action_comments(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,action_id INTEGER NOT NULL,author TEXT NOT NULL,comment TEXT NOT NULL,created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS mc_action_events(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,action_id INTEGER NOT NULL,event_type TEXT NOT NULL,actor TEXT,event_at TEXT NOT NULL,payload_json TEXT);
CREATE TABLE IF NOT EXISTS mc_copilot_conversations(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,user_id TEXT NOT NULL,title TEXT,created_at TEXT,updated_at TEXT,last_message_at TEXT,is_archived INTEGER NOT NULL DEFAULT 0,is_favorite INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS mc_copilot_scope_snapshots(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,conversation_id INTEGER,checklist_logical_ids TEXT,versions_json TEXT,period_start TEXT,period_end TEXT,filters_json TEXT,execution_count INTEGER NOT NULL DEFAULT 0,created_at TEXT);
CREATE TABLE IF NOT EXISTS mc_copilot_messages(id INTEGER PRIMARY KEY AUTOINCREMENT,conversation_id INTEGER NOT NULL,role TEXT NOT NULL,content TEXT NOT NULL,created_at TEXT,provider TEXT,model TEXT,scope_snapshot_id INTEGER,evidence_refs_json TEXT,visualization_json TEXT,feedback TEXT);
CREATE TABLE IF NOT EXISTS mc_proactive_candidates(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,user_id TEXT,reason_code TEXT NOT NULL,priority INTEGER NOT NULL,target_type TEXT,target_id TEXT,due_at TEXT,facts_json TEXT,evidence_refs_json TEXT,expires_at TEXT,fingerprint TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'active',created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,user_id,fingerprint));
CREATE TABLE IF NOT EXISTS mc_proactive_exposures(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,candidate_id INTEGER NOT NULL,user_id TEXT,execution_id INTEGER,shown_at TEXT,dismissed_at TEXT,feedback TEXT,fingerprint TEXT);
CREATE TABLE IF NOT EXISTS mc_user_preferences(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,user_id TEXT NOT NULL,preference_key TEXT NOT NULL,preference_value TEXT,updated_at TEXT,UNIQUE(tenant,module,user_id,preference_key));
CREATE TABLE IF NOT EXISTS mc_expected_executions(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,checklist_logical_id TEXT NOT NULL,checklist_version_id INTEGER NOT NULL,source_slot_id INTEGER,slot_key TEXT NOT NULL,subject_type TEXT NOT NULL,subject_value TEXT NOT NULL,assignment_mode TEXT NOT NULL DEFAULT 'any',available_from TEXT NOT NULL,due_at TEXT NOT NULL,grace_until TEXT,status TEXT NOT NULL DEFAULT 'future',execution_id INTEGER,completed_at TEXT,excused_reason TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,slot_key,subject_type,subject_value));
CREATE TABLE IF NOT EXISTS mc_template_categories(id INTEGER PRIMARY KEY AUTOINCREMENT,category_key TEXT NOT NULL UNIQUE,name TEXT NOT NULL,sort_order INTEGER NOT NULL DEFAULT 0,status TEXT NOT NULL DEFAULT 'active',created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_templates(id INTEGER PRIMARY KEY AUTOINCREMENT,template_key TEXT NOT NULL UNIQUE,category TEXT NOT NULL,tags TEXT,locale TEXT NOT NULL DEFAULT 'pt-BR',status TEXT NOT NULL DEFAULT 'published',is_system INTEGER NOT NULL DEFAULT 1,name TEXT NOT NULL,description TEXT,current_version INTEGER NOT NULL DEFAULT 1,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_template_versions(id INTEGER PRIMARY KEY AUTOINCREMENT,template_id INTEGER NOT NULL,version INTEGER NOT NULL,content_json TEXT NOT NULL,published_at TEXT,UNIQUE(template_id,version));
CREATE TABLE IF NOT EXISTS mc_iot_devices(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,name TEXT NOT NULL,location_name TEXT,connection_profile_id INTEGER,edge_node_id INTEGER,status TEXT NOT NULL DEFAULT 'unknown',last_seen_at TEXT,battery_pct REAL,signal_strength REAL,calibration_date TEXT,calibration_due TEXT,certificate_metadata TEXT,created_by TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,name));
CREATE TABLE IF NOT EXISTS mc_iot_device_metrics(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,device_id INTEGER NOT NULL,metric_key TEXT NOT NULL,name TEXT NOT NULL,data_type TEXT NOT NULL DEFAULT 'number',unit TEXT,polling_interval_seconds INTEGER,stale_after_seconds INTEGER,created_at TEXT,UNIQUE(device_id,metric_key));
CREATE TABLE IF NOT EXISTS mc_iot_readings(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,device_id INTEGER NOT NULL,metric_id INTEGER NOT NULL,numeric_value REAL,text_value TEXT,quality TEXT NOT NULL DEFAULT 'unknown',observed_at TEXT NOT NULL,received_at TEXT NOT NULL,source TEXT,payload_hash TEXT,UNIQUE(device_id,metric_id,observed_at,payload_hash));
CREATE TABLE IF NOT EXISTS mc_iot_connection_profiles(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,name TEXT NOT NULL,protocol TEXT NOT NULL,mode TEXT NOT NULL DEFAULT 'basic',configuration_json TEXT NOT NULL DEFAULT '{}',secret_reference TEXT,created_by TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,name));
CREATE TABLE IF NOT EXISTS mc_iot_edge_nodes(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,name TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'unknown',version TEXT,last_seen_at TEXT,queue_depth INTEGER NOT NULL DEFAULT 0,connector_health TEXT,enrollment_code_hash TEXT,credential_reference TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,name));
CREATE TABLE IF NOT EXISTS mc_iot_rules(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,name TEXT NOT NULL,device_id INTEGER,metric_id INTEGER,rule_type TEXT NOT NULL,configuration_json TEXT NOT NULL DEFAULT '{}',severity TEXT NOT NULL DEFAULT 'warning',schedule_timezone TEXT NOT NULL DEFAULT 'America/Sao_Paulo',cooldown_seconds INTEGER NOT NULL DEFAULT 0,is_active INTEGER NOT NULL DEFAULT 1,created_by TEXT,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_iot_events(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,rule_id INTEGER,device_id INTEGER,metric_id INTEGER,status TEXT NOT NULL DEFAULT 'open',severity TEXT,opened_at TEXT NOT NULL,closed_at TEXT,deduplication_key TEXT,occurrence_id INTEGER,execution_id INTEGER,action_id INTEGER,workflow_instance_id INTEGER,facts_json TEXT,evidence_refs_json TEXT,UNIQUE(tenant,deduplication_key));
CREATE TABLE IF NOT EXISTS mc_iot_checklist_mappings(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,device_id INTEGER,metric_id INTEGER,checklist_logical_id TEXT NOT NULL,field_key TEXT NOT NULL,aggregation TEXT NOT NULL DEFAULT 'latest',freshness_seconds INTEGER NOT NULL DEFAULT 300,fallback_mode TEXT NOT NULL DEFAULT 'ask_human',configuration_json TEXT NOT NULL DEFAULT '{}',created_by TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,checklist_logical_id,field_key));
CREATE TABLE IF NOT EXISTS mc_iot_hardware_catalog(id INTEGER PRIMARY KEY AUTOINCREMENT,catalog_key TEXT NOT NULL UNIQUE,manufacturer TEXT NOT NULL,model TEXT NOT NULL,category TEXT NOT NULL,protocols TEXT NOT NULL,compatibility_status TEXT NOT NULL,profile_version TEXT,notes TEXT,is_active INTEGER NOT NULL DEFAULT 1,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_iot_catalog_sources(id INTEGER PRIMARY KEY AUTOINCREMENT,source_type TEXT NOT NULL,source_reference TEXT NOT NULL,provider_key TEXT NOT NULL DEFAULT 'generic',status TEXT NOT NULL DEFAULT 'pending_review',content_hash TEXT,imported_by TEXT,imported_at TEXT,reviewed_by TEXT,reviewed_at TEXT,notes TEXT,UNIQUE(source_type,source_reference,content_hash));
CREATE TABLE IF NOT EXISTS mc_iot_catalog_images(id INTEGER PRIMARY KEY AUTOINCREMENT,catalog_id INTEGER NOT NULL,image_url TEXT NOT NULL,caption TEXT,source_reference TEXT,is_primary INTEGER NOT NULL DEFAULT 0,created_at TEXT,UNIQUE(catalog_id,image_url));
CREATE TABLE IF NOT EXISTS mc_iot_catalog_verifications(id INTEGER PRIMARY KEY AUTOINCREMENT,catalog_id INTEGER NOT NULL,status TEXT NOT NULL,protocol_verified INTEGER NOT NULL DEFAULT 0,connectivity_verified INTEGER NOT NULL DEFAULT 0,tested_by_fenravel INTEGER NOT NULL DEFAULT 0,notes TEXT,reviewed_by TEXT,reviewed_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS mc_iot_rule_actions(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,rule_id INTEGER NOT NULL,action_type TEXT NOT NULL,channel TEXT,configuration_json TEXT NOT NULL DEFAULT '{}',is_active INTEGER NOT NULL DEFAULT 1,created_by TEXT,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_knowledge_documents(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,title TEXT NOT NULL,document_type TEXT NOT NULL DEFAULT 'procedure',source_reference TEXT,content_text TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'active',created_by TEXT,created_at TEXT,updated_at TEXT);
CREATE TABLE IF NOT EXISTS mc_operational_memory(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,memory_key TEXT NOT NULL,memory_type TEXT NOT NULL,title TEXT NOT NULL,facts_json TEXT NOT NULL,evidence_refs_json TEXT,occurrence_count INTEGER NOT NULL DEFAULT 1,first_seen_at TEXT,last_seen_at TEXT,updated_at TEXT,UNIQUE(tenant,module,memory_key));
CREATE TABLE IF NOT EXISTS mc_relation_edges(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,source_type TEXT NOT NULL,source_id TEXT NOT NULL,target_type TEXT NOT NULL,target_id TEXT NOT NULL,relation_type TEXT NOT NULL,weight REAL NOT NULL DEFAULT 1,evidence_json TEXT,created_at TEXT,updated_at TEXT,UNIQUE(tenant,module,source_type,source_id,target_type,target_id,relation_type));
CREATE TABLE IF NOT EXISTS mc_notifications(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,user_id TEXT,title TEXT NOT NULL,message TEXT NOT NULL,severity TEXT NOT NULL DEFAULT 'info',source_type TEXT,source_id TEXT,status TEXT NOT NULL DEFAULT 'unread',due_at TEXT,created_at TEXT,read_at TEXT,acknowledged_at TEXT,UNIQUE(tenant,module,user_id,source_type,source_id,title));
CREATE TABLE IF NOT EXISTS mc_adaptive_suggestions(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,checklist_logical_id TEXT,field_key TEXT,suggestion_type TEXT NOT NULL,title TEXT NOT NULL,rationale TEXT NOT NULL,facts_json TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'proposed',created_at TEXT,reviewed_by TEXT,reviewed_at TEXT,UNIQUE(tenant,module,checklist_logical_id,field_key,suggestion_type,status));
CREATE TABLE IF NOT EXISTS mc_vision_events(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,execution_id INTEGER,question_id INTEGER,evidence_id INTEGER,event_type TEXT NOT NULL,suggested_compliance TEXT,confidence REAL,facts_json TEXT,requires_confirmation INTEGER NOT NULL DEFAULT 1,status TEXT NOT NULL DEFAULT 'observed',created_at TEXT,confirmed_by TEXT,confirmed_at TEXT);
CREATE INDEX IF NOT EXISTS ix_mc_assignments_active ON mc_checklist_assignments(tenant,checklist_logical_id,is_active,valid_from,valid_to);
CREATE INDEX IF NOT EXISTS ix_mc_reference_field ON mc_ai_reference_media(tenant,checklist_version_id,field_key,is_active);
CREATE INDEX IF NOT EXISTS ix_mc_actions_status_due ON mc_actions(tenant,module,status,due_at);
CREATE INDEX IF NOT EXISTS ix_mc_copilot_user ON mc_copilot_conversations(tenant,module,user_id,last_message_at);
CREATE INDEX IF NOT EXISTS ix_mc_proactive_active ON mc_proactive_candidates(tenant,module,status,priority);",new ValueTuple<string,object>[0]);
// Covers catalog browsing by locale, status and category, with name as the trailing sort column.
Exec(c,"CREATE INDEX IF NOT EXISTS ix_mc_templates_catalog ON mc_templates(locale,status,category,name);",new ValueTuple<string,object>[0]);
// These indexes lead with tenant and module, matching the scope filters the IoT queries apply. The
// readings index ends with observed_at so time-ranged reads for one device metric can use it.
Exec(c,"CREATE INDEX IF NOT EXISTS ix_mc_iot_devices_tenant ON mc_iot_devices(tenant,module,status); CREATE INDEX IF NOT EXISTS ix_mc_iot_rules_active ON mc_iot_rules(tenant,module,is_active); CREATE INDEX IF NOT EXISTS ix_mc_iot_events_open ON mc_iot_events(tenant,module,status,opened_at); CREATE INDEX IF NOT EXISTS ix_mc_iot_readings_metric ON mc_iot_readings(tenant,module,device_id,metric_id,observed_at);",new ValueTuple<string,object>[0]);
// ux_mc_vision_evidence allows only one vision event per execution, question, evidence and event
// type. SQLite rejects CREATE UNIQUE INDEX when the table already holds duplicates, so such rows
// would make Ensure throw here. SQLite treats NULLs as distinct in unique indexes, so rows with a
// NULL execution_id, question_id or evidence_id are never treated as duplicates.
Exec(c,"CREATE INDEX IF NOT EXISTS ix_mc_knowledge_scope ON mc_knowledge_documents(tenant,module,status,title); CREATE INDEX IF NOT EXISTS ix_mc_memory_scope ON mc_operational_memory(tenant,module,memory_type,last_seen_at); CREATE INDEX IF NOT EXISTS ix_mc_graph_source ON mc_relation_edges(tenant,module,source_type,source_id); CREATE INDEX IF NOT EXISTS ix_mc_notifications_user ON mc_notifications(tenant,module,user_id,status,created_at); CREATE INDEX IF NOT EXISTS ix_mc_adaptive_status ON mc_adaptive_suggestions(tenant,module,status,created_at); CREATE INDEX IF NOT EXISTS ix_mc_vision_scope ON mc_vision_events(tenant,module,status,created_at); CREATE UNIQUE INDEX IF NOT EXISTS ux_mc_vision_evidence ON mc_vision_events(tenant,module,execution_id,question_id,evidence_id,event_type);",new ValueTuple<string,object>[0]);
// The first index serves window queries on available_from and due_at; the second serves lookups of
// a single subject's slots by status.
Exec(c,"CREATE INDEX IF NOT EXISTS ix_mc_expected_period ON mc_expected_executions(tenant,module,available_from,due_at,status); CREATE INDEX IF NOT EXISTS ix_mc_expected_subject ON mc_expected_executions(tenant,module,subject_type,subject_value,status);",new ValueTuple<string,object>[0]);
// Append-only: uma linha "excused" (NÃO realizada, justificada) nunca pode regredir de status.
Exec(c,"CREATE TRIGGER IF NOT EXISTS trg_mc_expected_keep_excused\nBEFORE UPDATE OF status ON mc_expected_executions\nWHEN OLD.status='excused' AND NEW.status<>'excused'\nBEGIN SELECT RAISE(IGNORE); END;",new ValueTuple<string,object>[0]);
AddColumn(c,"mc_checklists","logical_id","TEXT");
// expected_value_to and rule_config_json extend question rules; AddColumn skips either if it
// already exists.
AddColumn(c,"mc_questions","expected_value_to","TEXT");
AddColumn(c,"mc_questions","rule_config_json","TEXT");
// The final and AI-suggested compliance columns are read by vw_mc_execution_facts, so they must
// exist before that view is created.
AddColumn(c,"mc_answers","final_compliance","TEXT");
AddColumn(c,"mc_answers","ai_suggested_compliance","TEXT");
AddColumn(c,"mc_answers","ai_short_reason","TEXT");
AddColumn(c,"mc_answers","ai_provider","TEXT");
AddColumn(c,"mc_answers","ai_model","TEXT");
// mc_templates is created above without category_key, so both fresh and older databases get it
// only from this call.
AddColumn(c,"mc_templates","category_key","TEXT");
// workflow_instance_id, origin, severity and evidence_refs_json are added as nullable, so existing
// action rows read NULL for them.
AddColumn(c,"mc_actions","workflow_instance_id","INTEGER");
AddColumn(c,"mc_actions","origin","TEXT");
AddColumn(c,"mc_actions","severity","TEXT");
// SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given; existing action
// rows receive sla_minutes 0.
AddColumn(c,"mc_actions","sla_minutes","INTEGER NOT NULL DEFAULT 0");
AddColumn(c,"mc_actions","evidence_refs_json","TEXT");
// verification_status is NOT NULL with a default, so catalog rows that already exist start as
// 'pending_review'; the other added catalog columns stay NULL until written.
AddColumn(c,"mc_iot_hardware_catalog","connectivity","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","variables","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","power_supply","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","environment_rating","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","vendor_url","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","datasheet_url","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","image_url","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","verification_status","TEXT NOT NULL DEFAULT 'pending_review'"); AddColumn(c,"mc_iot_hardware_catalog","verified_at","TEXT"); AddColumn(c,"mc_iot_hardware_catalog","admin_notes","TEXT");
// Backfills any NULL or blank logical_id from the row id. For example, row id 42 becomes
// 'checklist-42'. Rows that already hold a value keep it, so a rerun touches nothing. Exec is
// called here with no parameters, so the params array is empty.
Exec(c,"UPDATE mc_checklists SET logical_id='checklist-'||id WHERE logical_id IS NULL OR trim(logical_id)=''");
// For each of the 12 names, inserts one enabled row per distinct tenant and module pair found in
// mc_checklists. With 3 such pairs that is up to 36 rows. INSERT OR IGNORE relies on
// UNIQUE(tenant,module,flag_name), so a flag an admin has since disabled is left disabled on later
// runs. A tenant with no checklist rows yet gets no flags from this step.
foreach(string f in new[]{"ChecklistV6.ReferenceImages","ChecklistV6.ProactiveCopilot","ChecklistV6.AdminCopilotFilters","ChecklistV7.CopilotHistory","ChecklistV7.CopilotExport","ChecklistV7.LightweightVisualizations","ChecklistV7.MiniCharts","ChecklistV7.KpiDrilldown","ChecklistV8.AdherenceInsights","ChecklistV8.TeamAdherenceDrilldown","ChecklistV8.ProgressiveHome","ChecklistV8.ProactiveComplianceSummary"})
 Exec(c,"INSERT OR IGNORE INTO mc_feature_flags(tenant,module,flag_name,enabled,updated_at) SELECT DISTINCT tenant,module,@flag,1,CURRENT_TIMESTAMP FROM mc_checklists",new ValueTuple<string,object>("@flag",f));
// Seeds the IoT flag the same way, with the name inlined instead of bound, and with the same rule
// that existing rows are left unchanged.
Exec(c,"INSERT OR IGNORE INTO mc_feature_flags(tenant,module,flag_name,enabled,updated_at) SELECT DISTINCT tenant,module,'ChecklistV21.IoT',1,CURRENT_TIMESTAMP FROM mc_checklists");
// Produces one row per answer of each execution. Because the joins to answers and questions are
// LEFT JOINs, an execution with no answers still appears once, with NULL answer and question
// columns. IF NOT EXISTS means an existing definition of this view is kept as is.
Exec(c,@"CREATE VIEW IF NOT EXISTS vw_mc_execution_facts AS SELECT e.tenant,c.module,c.logical_id checklist_logical_id,c.id checklist_version_id,q.field_key,e.id execution_id,e.executor user_name,e.started_at,e.completed_at,e.status execution_status,a.final_compliance,a.is_nonconformity,a.evidence_id,a.ai_suggested_compliance,a.ai_confidence,a.ai_provider,a.ai_model,e.score FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id LEFT JOIN mc_answers a ON a.execution_id=e.id LEFT JOIN mc_questions q ON q.id=a.question_id;");
// Runs after all added columns exist, because the report views read columns such as
// ignore_indicators and execution_mode from the checklist tables.
EnsureIntelligenceViews(c);}
/// <summary>
/// Runs in two phases. First it inspects the stored SQL of two marker views and drops the stale
/// ones. Then it issues CREATE VIEW IF NOT EXISTS for six report views. The drops are required
/// because IF NOT EXISTS never replaces a view that is already there.
/// </summary>
private static void EnsureIntelligenceViews(SqliteConnection c){
// Recria a view canônica quando uma versão antiga (antes do contrato de
// exclusão) ainda existe no cache do sqlite_master em instalações existentes.
using(SqliteCommand q=c.CreateCommand()){
// The stored definition text of VW_MYCHECKLIST_EXECUCOES serves as the marker for the whole group
// of five checklist views.
q.CommandText="SELECT sql FROM sqlite_master WHERE type='view' AND name='VW_MYCHECKLIST_EXECUCOES'";
// ExecuteScalar yields null when no such view exists, and that ends up as an empty string, so a
// fresh database skips the drop.
string vsql=Convert.ToString(q.ExecuteScalar()) ?? "";
// The group is dropped only when the view exists and its text lacks ignore_indicators, compared
// case-insensitively. A definition created before the cancelled-execution exclusion therefore
// triggers a drop, while one already containing it is left alone, so repeated startups do not
// rebuild the views.
if(vsql.Length>0&&!vsql.Contains("ignore_indicators",StringComparison.OrdinalIgnoreCase)){
 // All five are dropped together, including views whose own text is not checked, so the whole set
 // is recreated from the batch below in one consistent state.
 foreach(string vn in new[]{"VW_MYCHECKLIST_VISAO_GERAL","VW_MYCHECKLIST_EXECUCOES","VW_MYCHECKLIST_NAO_CONFORMIDADES","VW_MYCHECKLIST_PLANOS_ACAO","VW_MYCHECKLIST_WORKFLOW"})
  Exec(c,"DROP VIEW IF EXISTS "+vn);
}}
// Views de IoT (v21) criadas antes das tabelas do próprio pacote existirem
// ficariam inválidas no cache do sqlite_master; são dependentes, sem fonte
// de verdade própria, por isso são descartadas e recriadas pelo bloco abaixo.
 using(SqliteCommand q=c.CreateCommand()){q.CommandText="SELECT sql FROM sqlite_master WHERE type='view' AND name='VW_MYCHECKLIST_IOT'";string vsql=Convert.ToString(q.ExecuteScalar())??"";if(vsql.Length>0&&!vsql.Contains("mc_iot_devices",StringComparison.OrdinalIgnoreCase))Exec(c,"DROP VIEW VW_MYCHECKLIST_IOT");}
// One command holds six CREATE VIEW statements, and only views that are missing are created. Each
// checklist view excludes executions that are cancelled with ignore_indicators=1; a cancelled one
// with the flag at 0 still counts and shows as 'Pendente'. Adherence is all or nothing per
// execution, 100 when completed and 0 otherwise. tempo_minutos truncates a julianday difference
// times 1440: a start at 10:00 and completion at 11:30 gives 0.0625 × 1440 = 90. An open action
// counts as overdue only when due_at is non-empty and earlier than datetime('now'), which SQLite
// evaluates in UTC. A nonconformity is flagged recorrente when the same question has more than one
// nonconforming answer across that tenant's executions. Action plans keep manual actions through
// e.id IS NULL. An action with no due date always counts as within SLA. The IoT view joins only
// open events, so a device without one shows 'Sem evento', and it yields one row per device,
// metric and open event.
Exec(c,@"CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_VISAO_GERAL AS
SELECT e.tenant tenant,c.module module,COALESCE(e.completed_at,e.started_at) data_referencia,c.name checklist_nome,e.executor responsavel_nome,'' grupo_nome,e.tenant unidade_nome,
CASE e.status WHEN 'completed' THEN 'Concluída' WHEN 'in_progress' THEN 'Em execução' ELSE 'Pendente' END status_execucao,
1 execucao_count,CASE WHEN e.status='completed' THEN 1 ELSE 0 END concluida_flag,CASE WHEN e.status='completed' THEN 1.0 ELSE 0.0 END aderencia_ratio,
CASE WHEN e.status='completed' THEN 100.0 ELSE 0.0 END aderencia_pct,
(SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nc_aberta_count,0 nc_critica_count,
(SELECT COUNT(*) FROM mc_actions ac WHERE ac.execution_id=e.id AND ac.status NOT IN('completed','closed') AND ac.due_at<>'' AND datetime(ac.due_at)<datetime('now')) acao_atrasada_count,
COALESCE(e.score,0) score,0 serie_aux,0 serie_aux2
FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE NOT(e.status='cancelled' AND COALESCE(e.ignore_indicators,0)=1);

CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_EXECUCOES AS
SELECT e.tenant tenant,c.module module,COALESCE(e.completed_at,e.started_at) data_referencia,c.name checklist_nome,e.executor responsavel_nome,'' grupo_nome,e.tenant unidade_nome,
CASE e.location WHEN 'WhatsApp' THEN 'WhatsApp' WHEN 'Workflow' THEN 'Workflow' ELSE 'Web/Aplicativo' END canal,
CASE e.status WHEN 'completed' THEN 'Concluída' WHEN 'in_progress' THEN 'Em execução' ELSE 'Pendente' END status_execucao,1 execucao_count,
CASE WHEN c.execution_mode='scheduled' THEN 1 ELSE 0 END programada_flag,CASE WHEN e.status='completed' THEN 1 ELSE 0 END concluida_flag,CASE WHEN e.status='completed' THEN 0 ELSE 1 END pendente_flag,
CASE WHEN e.status='completed' THEN 1.0 ELSE 0.0 END aderencia_ratio,CASE WHEN e.status='completed' THEN 100.0 ELSE 0.0 END aderencia_pct,
CASE WHEN e.completed_at IS NULL THEN CAST((julianday('now')-julianday(e.started_at))*1440 AS INTEGER) ELSE CAST((julianday(e.completed_at)-julianday(e.started_at))*1440 AS INTEGER) END tempo_minutos,
COALESCE(e.score,0) score,0 serie_aux,0 serie_aux2 FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE NOT(e.status='cancelled' AND COALESCE(e.ignore_indicators,0)=1);

CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_NAO_CONFORMIDADES AS
SELECT e.tenant tenant,c.module module,COALESCE(a.answered_at,e.completed_at,e.started_at) data_referencia,c.name checklist_nome,q.label pergunta,e.executor responsavel_nome,e.tenant unidade_nome,
'Não classificada' severidade,'Aberta' status_ocorrencia,'Checklist' origem,1 ocorrencia_count,1 aberta_flag,0 critica_flag,
CASE WHEN (SELECT COUNT(*) FROM mc_answers ar JOIN mc_executions er ON er.id=ar.execution_id WHERE ar.question_id=a.question_id AND er.tenant=e.tenant AND ar.is_nonconformity=1)>1 THEN 1 ELSE 0 END recorrente_flag,
CAST((julianday('now')-julianday(COALESCE(a.answered_at,e.completed_at,e.started_at)))*24 AS REAL) tempo_aberto_horas,0 serie_aux,0 serie_aux2
FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists c ON c.id=e.checklist_id JOIN mc_questions q ON q.id=a.question_id WHERE a.is_nonconformity=1 AND NOT(e.status='cancelled' AND COALESCE(e.ignore_indicators,0)=1);

CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_PLANOS_ACAO AS
SELECT ac.tenant tenant,ac.module module,ac.created_at data_abertura,ac.title titulo_acao,COALESCE(c.name,'Sem checklist vinculado') checklist_nome,
COALESCE(ac.assigned_user,'') responsavel_nome,COALESCE(ac.assigned_group,'') grupo_nome,
CASE lower(COALESCE(ac.priority,'')) WHEN 'high' THEN 'Alta' WHEN 'medium' THEN 'Média' WHEN 'low' THEN 'Baixa' ELSE 'Não definida' END prioridade,
CASE ac.status WHEN 'completed' THEN 'Concluída' WHEN 'closed' THEN 'Encerrada' WHEN 'in_progress' THEN 'Em andamento' ELSE 'Aberta' END status_acao,
ac.due_at prazo,CASE WHEN ac.execution_id IS NULL THEN 'Manual' ELSE 'Checklist' END origem,1 acao_count,
CASE WHEN ac.status NOT IN('completed','closed') THEN 1 ELSE 0 END aberta_flag,
CASE WHEN ac.status NOT IN('completed','closed') AND ac.due_at<>'' AND datetime(ac.due_at)<datetime('now') THEN 1 ELSE 0 END vencida_flag,
CASE WHEN ac.status IN('completed','closed') THEN 1 ELSE 0 END concluida_flag,
CASE WHEN ac.due_at IS NULL OR ac.due_at='' OR datetime(COALESCE(ac.completed_at,'now'))<=datetime(ac.due_at) THEN 1.0 ELSE 0.0 END dentro_sla_ratio,
CASE WHEN ac.due_at IS NULL OR ac.due_at='' OR datetime(COALESCE(ac.completed_at,'now'))<=datetime(ac.due_at) THEN 100.0 ELSE 0.0 END dentro_sla_pct,
CASE WHEN ac.completed_at IS NULL THEN NULL ELSE (julianday(ac.completed_at)-julianday(ac.created_at))*24 END tempo_resolucao_horas,0 serie_aux,0 serie_aux2
FROM mc_actions ac LEFT JOIN mc_executions e ON e.id=ac.execution_id LEFT JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.id IS NULL OR NOT(e.status='cancelled' AND COALESCE(e.ignore_indicators,0)=1);

CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_WORKFLOW AS
SELECT wi.tenant tenant,w.module module,wi.started_at data_inicio,w.name workflow_nome,ws.name etapa_nome,
CASE ws.step_type WHEN 'Checklist' THEN 'Checklist' WHEN 'Approval' THEN 'Aprovação' WHEN 'ActionReview' THEN 'Revisão de ação' ELSE 'Etapa' END etapa_tipo,
COALESCE(wsi.assigned_user,wi.started_by,'') responsavel_nome,COALESCE(wsi.assigned_group,'') grupo_nome,
CASE wi.status WHEN 'completed' THEN 'Concluída' WHEN 'rejected' THEN 'Rejeitada' ELSE 'Em andamento' END status_instancia,
CASE wsi.status WHEN 'completed' THEN 'Concluída' WHEN 'approved' THEN 'Aprovada' WHEN 'rejected' THEN 'Devolvida' WHEN 'in_progress' THEN 'Em execução' ELSE 'Pendente' END status_etapa,
1 etapa_count,CASE WHEN wi.status='running' THEN 1 ELSE 0 END instancia_ativa_weight,CASE WHEN wi.status='completed' THEN 1 ELSE 0 END instancia_concluida_weight,
CASE WHEN wsi.status NOT IN('completed','approved') AND wsi.due_at<>'' AND datetime(wsi.due_at)<datetime('now') THEN 1 ELSE 0 END vencida_flag,
CASE WHEN wsi.status='rejected' OR wsi.decision='reject' THEN 1 ELSE 0 END devolucao_flag,
CASE WHEN wsi.completed_at IS NULL THEN CAST((julianday('now')-julianday(COALESCE(wsi.started_at,wi.started_at)))*1440 AS INTEGER) ELSE CAST((julianday(wsi.completed_at)-julianday(COALESCE(wsi.started_at,wi.started_at)))*1440 AS INTEGER) END tempo_etapa_minutos,
COALESCE(wsi.assigned_group,'') grupo_aux,0 serie_aux,0 serie_aux2
FROM mc_workflow_step_instances wsi JOIN mc_workflow_instances wi ON wi.id=wsi.instance_id JOIN mc_workflows w ON w.id=wi.workflow_id JOIN mc_workflow_steps ws ON ws.id=wsi.step_id;

CREATE VIEW IF NOT EXISTS VW_MYCHECKLIST_IOT AS
SELECT d.tenant tenant,d.module module,COALESCE(ev.opened_at,d.last_seen_at,d.created_at) data_referencia,d.name dispositivo_nome,COALESCE(d.location_name,'') local_nome,
COALESCE(m.name,'Sem métrica vinculada') metrica_nome,COALESCE(m.unit,'') unidade_medida,CAST(NULL AS REAL) valor,CAST(NULL AS REAL) valor_latest,
CASE d.status WHEN 'online' THEN 'Online' WHEN 'delayed' THEN 'Atrasado' WHEN 'offline' THEN 'Offline' WHEN 'stale' THEN 'Sem dados recentes' WHEN 'degraded' THEN 'Degradado' ELSE 'Desconhecido' END status_dispositivo,
1 status_device_weight,CASE WHEN d.status='online' THEN 1 ELSE 0 END online_latest_flag,CASE WHEN d.status IN('offline','stale') THEN 1 ELSE 0 END offline_latest_flag,
CASE WHEN ev.status='open' THEN 1 ELSE 0 END alarme_aberto_latest_flag,CASE WHEN ev.status='open' AND ev.severity='critical' THEN 1 ELSE 0 END alarme_critico_latest_flag,
CASE WHEN d.status='online' THEN 1.0 ELSE 0.0 END health_ratio_latest,CASE WHEN d.status='online' THEN 100.0 ELSE 0.0 END health_pct_latest,0 fora_faixa_flag,
CASE ev.severity WHEN 'critical' THEN 'Crítica' WHEN 'warning' THEN 'Atenção' ELSE 'Informativa' END severidade_alarme,COALESCE(r.name,'') regra_nome,
CASE ev.status WHEN 'open' THEN 'Aberto' WHEN 'closed' THEN 'Encerrado' ELSE 'Sem evento' END status_evento,0 serie_aux,0 serie_aux2
FROM mc_iot_devices d LEFT JOIN mc_iot_device_metrics m ON m.device_id=d.id LEFT JOIN mc_iot_events ev ON ev.device_id=d.id AND ev.status='open' LEFT JOIN mc_iot_rules r ON r.id=ev.rule_id;",new ValueTuple<string,object>[0]);}
private static void AddColumn(SqliteConnection c,string table,string name,string definition){using(var cmd=c.CreateCommand()){cmd.CommandText="PRAGMA table_info("+table+")";using(var r=cmd.ExecuteReader()){bool found=false;while(r.Read())if(String.Equals(Convert.ToString(r["name"]),name,StringComparison.OrdinalIgnoreCase)){found=true;break;}r.Close();if(!found)Exec(c,$"ALTER TABLE {table} ADD COLUMN {name} {definition}");}}}
/// <summary>
/// Binds each name and value pair, turning a C# null into DBNull.Value so it is stored as SQL NULL.
/// It returns the ExecuteNonQuery count, but no caller in this class uses it. Passing several
/// statements in one string runs all of them, which the batched CREATE calls above rely on.
/// </summary>
private static int Exec(SqliteConnection c,string sql,params ValueTuple<string,object>[] p){using(var cmd=c.CreateCommand()){cmd.CommandText=sql;foreach(var x in p)cmd.Parameters.AddWithValue(x.Item1,x.Item2??DBNull.Value);return cmd.ExecuteNonQuery();}}}}
