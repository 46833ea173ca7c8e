/*
 * Creates and migrates the SQLite schema for checklists, questions, executions, answers, evidence,
 * schedule slots, feedback, reports and execution events, checks in the application registry
 * whether a tenant's module is a MyCheckList app, and upserts answers. EnsureDatabase has to run
 * before anything else queries these tables, because every other method here assumes they and
 * their added columns exist. All SQL goes through a few thin helpers that take a caller-owned
 * SqliteConnection and named tuple parameters. Callers get connections from Open and must dispose
 * them.
 */
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Http;
using Docnet.Core;
using Docnet.Core.Models;
using ExcelDataReader;
using iText.Kernel.Geom;
using iText.Kernel.Events;
using iText.Kernel.Pdf.Xobject;
using iText.Kernel.Pdf.Canvas;
using iText.IO.Image;
using iText.Layout.Borders;
using ImageSharpImage = SixLabors.ImageSharp.Image;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using Six = SixLabors.ImageSharp;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers;

public partial class MyCheckListController : MyCheckListModuleController
{
    private void EnsureDatabase()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        // Microsoft.Data.Sqlite runs every statement in the command text, so one call creates all
        // tables and indexes. CREATE IF NOT EXISTS leaves existing tables untouched, which is why
        // later columns are added separately below. Schedule slots are unique per (tenant,
        // slot_key).
        using var c = Open(); Execute(c,@"CREATE TABLE IF NOT EXISTS mc_checklists(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,name TEXT NOT NULL,description TEXT,status TEXT NOT NULL DEFAULT 'draft',version INTEGER NOT NULL DEFAULT 1,ai_enabled INTEGER NOT NULL DEFAULT 0,report_enabled INTEGER NOT NULL DEFAULT 0,report_prompt TEXT,created_by TEXT,created_at TEXT,updated_at TEXT,published_at TEXT);
CREATE TABLE IF NOT EXISTS mc_questions(id INTEGER PRIMARY KEY AUTOINCREMENT,checklist_id INTEGER NOT NULL,field_key TEXT NOT NULL,label TEXT NOT NULL,type TEXT NOT NULL,required INTEGER NOT NULL DEFAULT 0,ai_enabled INTEGER NOT NULL DEFAULT 0,expected_value TEXT,rule_operator TEXT,sort_order INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS mc_executions(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,checklist_id INTEGER NOT NULL,executor TEXT,status TEXT NOT NULL,started_at TEXT,completed_at TEXT,score REAL DEFAULT 0,location TEXT);
CREATE TABLE IF NOT EXISTS mc_answers(id INTEGER PRIMARY KEY AUTOINCREMENT,execution_id INTEGER NOT NULL,question_id INTEGER NOT NULL,value TEXT,notes TEXT,is_nonconformity INTEGER NOT NULL DEFAULT 0,ai_suggestion TEXT,ai_feedback TEXT,answered_at TEXT);
CREATE TABLE IF NOT EXISTS mc_evidence(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,execution_id INTEGER NOT NULL,question_id INTEGER NOT NULL,media_type TEXT NOT NULL,file_name TEXT,file_path TEXT,mime_type TEXT,file_size INTEGER,source TEXT,metadata_json TEXT,created_at TEXT);
CREATE TABLE IF NOT EXISTS mc_schedule_slots(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,checklist_id INTEGER NOT NULL,slot_key TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'future',assigned_user TEXT,assigned_group TEXT,available_from TEXT,due_at TEXT,grace_until TEXT,execution_id INTEGER,started_at TEXT,completed_at TEXT,waived_reason TEXT,UNIQUE(tenant,slot_key));
CREATE TABLE IF NOT EXISTS mc_copilot_feedback(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,execution_id INTEGER,question_id INTEGER,insight_id TEXT,user_name TEXT,rating TEXT,reason TEXT,created_at TEXT);
CREATE TABLE IF NOT EXISTS mc_reports(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,execution_id INTEGER NOT NULL,status TEXT NOT NULL,format TEXT,file_path TEXT,snapshot_json TEXT,prompt_snapshot TEXT,error_message TEXT,created_at TEXT,completed_at TEXT);
CREATE TABLE IF NOT EXISTS mc_execution_events(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,module TEXT NOT NULL,execution_id INTEGER NOT NULL,event_type TEXT NOT NULL,actor TEXT,event_at TEXT,reason_code TEXT,notes TEXT,metadata_json TEXT);
CREATE INDEX IF NOT EXISTS ix_mc_checklists_tenant ON mc_checklists(tenant); CREATE INDEX IF NOT EXISTS ix_mc_executions_tenant ON mc_executions(tenant);");
        // Reads the column list once and compares names case-insensitively, so each ALTER runs
        // only when its column is absent.
        var cols=Query(c,"PRAGMA table_info(mc_checklists)");
        if(!cols.Any(x=>string.Equals(Convert.ToString(x["name"]),"module",StringComparison.OrdinalIgnoreCase))) Execute(c,"ALTER TABLE mc_checklists ADD COLUMN module TEXT NOT NULL DEFAULT ''");
        if(!cols.Any(x=>string.Equals(Convert.ToString(x["name"]),"previous_id",StringComparison.OrdinalIgnoreCase))) Execute(c,"ALTER TABLE mc_checklists ADD COLUMN previous_id INTEGER");
        // SQLite will not add a NOT NULL column without a non-null default, so every NOT NULL
        // definition here carries a DEFAULT that backfills existing rows.
        AddColumns(c,"mc_checklists",new(){["execution_mode"]="TEXT NOT NULL DEFAULT 'free'",["schedule_type"]="TEXT NOT NULL DEFAULT 'none'",["max_per_day"]="INTEGER NOT NULL DEFAULT 0",["max_per_user_day"]="INTEGER NOT NULL DEFAULT 0",["min_interval_minutes"]="INTEGER NOT NULL DEFAULT 0",["allowed_weekdays"]="TEXT",["window_start"]="TEXT",["window_end"]="TEXT",["start_date"]="TEXT",["end_date"]="TEXT",["timezone"]="TEXT NOT NULL DEFAULT 'America/Sao_Paulo'",["recurrence_interval"]="INTEGER NOT NULL DEFAULT 1",["assignment_mode"]="TEXT",["access_mode"]="TEXT NOT NULL DEFAULT 'all_app'",["assigned_users"]="TEXT",["assigned_groups"]="TEXT",["assigned_profiles"]="TEXT",["reminders"]="TEXT",["deleted_at"]="TEXT",["deleted_by"]="TEXT",["allow_parallel_executions"]="INTEGER NOT NULL DEFAULT 0",["overdue_minutes"]="INTEGER NOT NULL DEFAULT 0",["require_start_location"]="INTEGER NOT NULL DEFAULT 0",["location_latitude"]="REAL",["location_longitude"]="REAL",["location_radius_meters"]="REAL NOT NULL DEFAULT 500"});
        AddColumns(c,"mc_questions",new(){["expected_value_to"]="TEXT",["rule_config_json"]="TEXT NOT NULL DEFAULT '{}'",["options_json"]="TEXT NOT NULL DEFAULT '[]'",["ai_criteria"]="TEXT",["ai_instruction"]="TEXT",["ai_tolerance"]="TEXT",["ai_confidence"]="REAL NOT NULL DEFAULT 0.7",["require_human_confirmation"]="INTEGER NOT NULL DEFAULT 1",["photo_capture_mode"]="TEXT NOT NULL DEFAULT 'CameraOnly'",["reference_images"]="TEXT",["condition_field_key"]="TEXT",["condition_operator"]="TEXT",["condition_value"]="TEXT"});
        AddColumns(c,"mc_answers",new(){["evidence_id"]="INTEGER",["ai_confidence"]="REAL",["ai_facts_json"]="TEXT",["confirmed_by_user"]="INTEGER NOT NULL DEFAULT 0"});
        AddColumns(c,"mc_executions",new(){["cancelled_at"]="TEXT",["cancelled_by"]="TEXT",["cancel_reason_code"]="TEXT",["cancel_notes"]="TEXT",["ignore_indicators"]="INTEGER NOT NULL DEFAULT 0",["last_activity_at"]="TEXT",["current_question"]="INTEGER NOT NULL DEFAULT 0",["origin_channel"]="TEXT",["row_version"]="INTEGER NOT NULL DEFAULT 0"});
    // These run after the base tables exist so they can alter or extend them on the same
    // connection.
    MyCheckListWorkflowEngine.EnsureSchema(c);
    MyCheckListAdvancedSchema.Ensure(c);
    // Seeding the template library is optional. Any failure is logged and swallowed so schema
    // setup still completes.
    try{MyCheckGlobalTemplateSeeder.EnsureOnce(c, mpathr());}catch(Exception ex){grava_log("MyCheckList: biblioteca opcional de modelos",ex.ToString(),"",0);}
    }

    /// <summary>
    /// Looks up the registry row over the separate fconexaoap() connection, ignoring case and
    /// surrounding spaces on both tenant and module. It returns false when there is no row or the
    /// tipomodulo value differs.
    /// </summary>
    private bool IsMyCheckListApplication(string tenant,string module)
    {
        // Single quotes are doubled because the values are concatenated into the SQL literal, so
        // O'Brien becomes O''Brien.
        var escapedTenant=tenant.Replace("'","''");var escapedModule=module.Replace("'","''");
        var dt=ExecutaSQLDataTable("SELECT tipomodulo FROM aplicativos WHERE lower(trim(empresa))=lower(trim('"+escapedTenant+"')) AND lower(trim(modulo))=lower(trim('"+escapedModule+"')) LIMIT 1",fconexaoap(),"sqlite","","",0,null,"",false);
        return dt!=null&&dt.Rows.Count>0&&string.Equals(Convert.ToString(dt.Rows[0]["tipomodulo"])?.Trim(),"MyCheckList",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Runs one initialization step and logs any exception with the current Empresa and Modulo
    /// instead of rethrowing, so a failing optional component does not stop the request.
    /// </summary>
    private void TryOptionalInitialization(string component,Action initialization)
    {try{initialization();}catch(Exception ex){grava_log("MyCheckList: falha não bloqueante em "+component,$"tenant={Empresa}; module={Modulo}; {ex}","",0);}}
    /// <summary>
    /// Collects existing column names into a case-insensitive set, then adds only the missing keys,
    /// so repeated calls are no-ops. The table name and definitions are interpolated directly into
    /// the SQL.
    /// </summary>
    private static void AddColumns(SqliteConnection connection,string table,Dictionary<string,string> additions)
    {var existing=Query(connection,"PRAGMA table_info("+table+")").Select(x=>Convert.ToString(x["name"])??"").ToHashSet(StringComparer.OrdinalIgnoreCase);foreach(var item in additions) if(!existing.Contains(item.Key))Execute(connection,$"ALTER TABLE {table} ADD COLUMN {item.Key} {item.Value}");}
    /// <summary>
    /// Upserts the single answer for one execution and question pair. An explicit
    /// evaluatedNonconformity overrides any evaluation done here.
    /// </summary>
    private void SaveAnswerRecord(SqliteConnection connection,long executionId,Dictionary<string,object?> question,AnswerInput answer,bool? evaluatedNonconformity=null)
    {
        // question["id"] wins, and answer.QuestionId is used only when that entry is null. Without
        // an override, the answer is a nonconformity if FinalCompliance is "nao_conforme" or
        // Evaluate flags the value. For example, FinalCompliance "conforme" with Evaluate true
        // gives nc true, yet @final stays "conforme" because it was supplied.
        var questionId=Convert.ToInt64(question["id"]??answer.QuestionId);var value=answer.Value??"";var nc=evaluatedNonconformity??(string.Equals(answer.FinalCompliance,"nao_conforme",StringComparison.OrdinalIgnoreCase)||Evaluate(question,value));
        // One parameter set serves both the UPDATE and the INSERT. Absent evidence and confidence
        // bind as NULL. ConfirmedByUser counts as confirmed unless it is explicitly false. @final
        // falls back to nc when FinalCompliance is null.
        var parameters=new (string n,object? v)[]{("@execution",executionId),("@question",questionId),("@value",value),("@notes",answer.Notes??""),("@nc",nc?1:0),("@suggestion",answer.AiSuggestion??""),("@feedback",answer.AiFeedback??""),("@evidence",(object?)answer.EvidenceId??DBNull.Value),("@confidence",(object?)answer.AiConfidence??DBNull.Value),("@facts",answer.AiFactsJson??""),("@confirmed",answer.ConfirmedByUser!=false?1:0),("@final",answer.FinalCompliance??(nc?"nao_conforme":"conforme")),("@aiCompliance",answer.AiSuggestedCompliance??""),("@reason",answer.AiShortReason??""),("@provider",answer.AiProvider??""),("@model",answer.AiModel??"")};
        // Tries the update first. The returned row count decides whether an insert is needed.
        var updated=Execute(connection,@"UPDATE mc_answers SET value=@value,notes=@notes,is_nonconformity=@nc,ai_suggestion=@suggestion,ai_feedback=@feedback,evidence_id=@evidence,ai_confidence=@confidence,ai_facts_json=@facts,confirmed_by_user=@confirmed,final_compliance=@final,ai_suggested_compliance=@aiCompliance,ai_short_reason=@reason,ai_provider=@provider,ai_model=@model,answered_at=CURRENT_TIMESTAMP WHERE execution_id=@execution AND question_id=@question",parameters);
        // Inserts only when no existing row matched. The schema above has no unique key on
        // execution_id and question_id, so this update-then-insert order is what keeps one row per
        // pair.
        if(updated==0)Execute(connection,"INSERT INTO mc_answers(execution_id,question_id,value,notes,is_nonconformity,ai_suggestion,ai_feedback,evidence_id,ai_confidence,ai_facts_json,confirmed_by_user,final_compliance,ai_suggested_compliance,ai_short_reason,ai_provider,ai_model,answered_at) VALUES(@execution,@question,@value,@notes,@nc,@suggestion,@feedback,@evidence,@confidence,@facts,@confirmed,@final,@aiCompliance,@reason,@provider,@model,CURRENT_TIMESTAMP)",parameters);
    }

    /// <summary>
    /// Opens a new connection on every call. The caller owns it and must dispose it.
    /// </summary>
    private SqliteConnection Open(){var c=new SqliteConnection($"Data Source={DatabasePath}");c.Open();return c;}
    /// <summary>
    /// Returns the affected row count, which SaveAnswerRecord uses to choose between update and
    /// insert.
    /// </summary>
    private static int Execute(SqliteConnection c,string sql,params(string n,object? v)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return cmd.ExecuteNonQuery();}
    /// <summary>
    /// last_insert_rowid() is tracked per connection, so the insert and the lookup must share c.
    /// ExecuteScalar returns 0 when the query yields no row, while a SQL NULL comes back as DBNull.
    /// </summary>
    private static long ExecuteInsert(SqliteConnection c,string sql,params(string n,object? v)[] p){Execute(c,sql,p);using var cmd=c.CreateCommand();cmd.CommandText="SELECT last_insert_rowid()";return(long)(cmd.ExecuteScalar()??0L);}    private static object? ExecuteScalar(SqliteConnection c,string sql,params(string n,object? v)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);return cmd.ExecuteScalar()??0;}
    /// <summary>
    /// Loads every row into memory as a dictionary keyed by column name, turning SQL NULL into
    /// null. If two result columns share a name, the later one overwrites the earlier. Add binds
    /// null parameter values as DBNull so they reach SQLite as NULL.
    /// </summary>
    private static List<Dictionary<string,object?>> Query(SqliteConnection c,string sql,params(string n,object? v)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;Add(cmd,p);using var r=cmd.ExecuteReader();var l=new List<Dictionary<string,object?>>();while(r.Read()){var d=new Dictionary<string,object?>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);l.Add(d);}return l;}    private static void Add(SqliteCommand cmd,params(string n,object? v)[] p){foreach(var x in p)cmd.Parameters.AddWithValue(x.n,x.v??DBNull.Value);}
}
