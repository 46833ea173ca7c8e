/*
 * Runs the HTTP side of a checklist execution: saving single answers while it is in progress,
 * completing it with validation and scoring, cancelling it, storing and serving evidence files,
 * and recording copilot feedback, report requests and assignment choices. Every execution query is
 * scoped to the current tenant (Empresa). Answer saves and completion compare the client's
 * ExpectedVersion with row_version, then repeat that comparison in the UPDATE's WHERE clause
 * inside a transaction, so a concurrent writer leaves zero rows updated and the request answers
 * 409. Only the assigned executor may change or complete an execution, while cancelling requires
 * IsAdmin.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using System.DirectoryServices;
using RestSharp;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers;

public partial class MyCheckListController : MyCheckListModuleController
{
    #region APIs
    /// <summary>
    /// Joining the execution to the question means a single row shows both that the execution is in
    /// progress for this tenant and that the question belongs to its checklist.
    /// </summary>
    [HttpPut("api/executions/{id:long}/answers/{questionId:long}")]
    public IActionResult SaveExecutionAnswer(long id, long questionId, [FromBody] AnswerInput input)
    {
        if (IsGlobalAdmin) return BadRequest(new { message = "Administradores apenas acompanham o status das execuções." });
        EnsureDatabase(); using var conn = Open(); using var tx = conn.BeginTransaction();
        var info = Query(conn, @"SELECT e.checklist_id,e.executor,e.row_version,q.id,q.options_json,q.sort_order,q.label,q.type,q.required,q.expected_value,q.expected_value_to,q.rule_operator,q.rule_config_json
            FROM mc_executions e JOIN mc_questions q ON q.checklist_id=e.checklist_id
            WHERE e.id=@id AND e.tenant=@tenant AND e.status='in_progress' AND q.id=@question",
            ("@id",id),("@tenant",Empresa),("@question",questionId)).FirstOrDefault();
        if (info == null) return BadRequest(new { message = "Execução ou pergunta indisponível para edição." });
        // The executor match ignores case. Any other user, admins included, gets 403 here.
        if (!string.Equals(Convert.ToString(info["executor"]), Usuario, StringComparison.OrdinalIgnoreCase)) return Forbid();
        var currentVersion = Convert.ToInt64(info["row_version"] ?? 0);
        // ExpectedVersion is optional. When it is omitted, this early check is skipped, but the
        // row_version condition in the UPDATE still detects a change made between the SELECT and
        // the UPDATE.
        if (input.ExpectedVersion != null && input.ExpectedVersion.Value != currentVersion)
            return StatusCode(StatusCodes.Status409Conflict, new { message = "Esta execução foi atualizada em outra sessão. Recarregue para continuar sem sobrescrever respostas.", rowVersion = currentVersion });
        // The route's question id overrides any id sent in the body before the answer is validated
        // and saved.
        input.QuestionId = questionId;
        var validationError = ValidateTypedAnswer(info, input.Value ?? "", input.EvidenceId);
        if (validationError != null) return BadRequest(new { message = $"{info["label"]}: {validationError}" });
        SaveAnswerRecord(conn, id, info, input);
        // current_question becomes the answered question's sort_order plus one, so answering
        // sort_order 4 moves the position to 5.
        var updated = Execute(conn, @"UPDATE mc_executions SET last_activity_at=CURRENT_TIMESTAMP,current_question=@position,row_version=row_version+1
            WHERE id=@id AND tenant=@tenant AND status='in_progress' AND row_version=@version",
            ("@position",Convert.ToInt32(info["sort_order"] ?? 0)+1),("@id",id),("@tenant",Empresa),("@version",currentVersion));
        // Zero rows means another session bumped row_version or the status left in_progress. The
        // rollback also discards the answer record written just above.
        if (updated == 0) { tx.Rollback(); return StatusCode(StatusCodes.Status409Conflict, new { message="Outra sessão salvou esta execução ao mesmo tempo. Recarregue para ver a versão mais recente.", rowVersion=currentVersion }); }
        tx.Commit();
        // The client gets the incremented version to send as its next ExpectedVersion. updatedAt
        // is server local time in sortable "s" format.
        return Json(new { ok = true, executionId = id, questionId, rowVersion = currentVersion + 1, updatedAt = DateTime.Now.ToString("s") });
    }

    /// <summary>
    /// Completion takes its answers from the request body, not from earlier saved records. Each
    /// question is checked for applicability and validated, and only then are the execution's
    /// status and score changed in one transaction.
    /// </summary>
    [HttpPost("api/executions/{id:long}/complete")]
    public IActionResult Complete(long id, [FromBody] CompleteExecutionInput input)
    {
        if (IsGlobalAdmin) return BadRequest(new { message = "Administradores apenas acompanham o status das execuções." });
        EnsureDatabase(); using var conn = Open(); using var tx = conn.BeginTransaction();
        var info = Query(conn, @"SELECT e.checklist_id,e.executor,e.started_at,e.row_version,c.name checklist_name,c.report_enabled
            FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id
            WHERE e.id=@id AND e.tenant=@tenant AND e.status='in_progress'", ("@id",id),("@tenant",Empresa)).FirstOrDefault();
        if (info == null) return BadRequest(new { message = "Execução inválida ou já concluída." });
        if (!string.Equals(Convert.ToString(info["executor"]), Usuario, StringComparison.OrdinalIgnoreCase)) return Forbid();
        var currentVersion = Convert.ToInt64(info["row_version"] ?? 0);
        if (input.ExpectedVersion != null && input.ExpectedVersion.Value != currentVersion)
            return StatusCode(StatusCodes.Status409Conflict, new { message="A execução recebeu alterações em outra sessão. Recarregue antes de concluir.", rowVersion=currentVersion });
        // fail counts applicable nonconforming answers. requiresAi is set by any answer that has
        // an AI provider and evidence. applicableCount counts questions that pass
        // IsQuestionApplicable.
        var fail = 0; var requiresAi = false; var applicableCount = 0;
        var checklistId = Convert.ToInt64(info["checklist_id"]);
        var questions = Query(conn,"SELECT * FROM mc_questions WHERE checklist_id=@id ORDER BY sort_order,id",("@id",checklistId));
        // When several answers share a QuestionId, the last one in the body wins.
        var submitted = (input.Answers ?? new List<AnswerInput>()).GroupBy(a=>a.QuestionId).ToDictionary(g=>g.Key,g=>g.Last());
        var validationErrors = new List<string>();
        foreach(var q in questions)
        {
            var qid=Convert.ToInt64(q["id"]);
            submitted.TryGetValue(qid,out var a);
            // A stored answer for a question that is no longer applicable is deleted, so the
            // summary query below and the counts leave it out.
            if(!IsQuestionApplicable(q,questions,submitted)) { Execute(conn,"DELETE FROM mc_answers WHERE execution_id=@execution AND question_id=@question",("@execution",id),("@question",qid)); continue; }
            applicableCount++;
            var value=a?.Value ?? "";
            // A question with no submitted answer is validated as an empty value with evidence 0.
            // Whether that is an error is up to ValidateTypedAnswer.
            var typeError=ValidateTypedAnswer(q,value,a?.EvidenceId ?? 0);
            // Errors are gathered for every question before aborting, so the client sees all of
            // them in one response.
            if(typeError!=null) { validationErrors.Add($"{q["label"]}: {typeError}"); continue; }
            // The two tests are ORed, so a client-supplied FinalCompliance can mark an answer
            // nonconforming but cannot clear a failure that Evaluate finds.
            bool nc=string.Equals(a?.FinalCompliance,"nao_conforme",StringComparison.OrdinalIgnoreCase) || Evaluate(q,value);
            if(nc) fail++;
            if(!string.IsNullOrWhiteSpace(a?.AiProvider) && a?.EvidenceId>0) requiresAi=true;
            // Only submitted answers are written. An applicable question that passed validation
            // without a submission still counts toward applicableCount.
            if(a!=null) SaveAnswerRecord(conn,id,q,a,nc);
        }
        // The rollback also undoes the answer deletions made inside the loop.
        if(validationErrors.Count>0) { tx.Rollback(); return BadRequest(new { message = string.Join("\n",validationErrors) }); }
        var answered = applicableCount;
        // Score is the share of applicable answers that did not fail, to one decimal place. For
        // example, 8 applicable with 3 failing gives 100*5/8 = 62.5. Zero applicable gives 0.
        var score = answered==0?0:Math.Round(100.0*(answered-fail)/answered,1);
        var updated=Execute(conn,@"UPDATE mc_executions SET status='completed',completed_at=CURRENT_TIMESTAMP,last_activity_at=CURRENT_TIMESTAMP,current_question=@position,score=@score,row_version=row_version+1
            WHERE id=@id AND tenant=@tenant AND status='in_progress' AND row_version=@version",
            ("@position",answered),("@score",score),("@id",id),("@tenant",Empresa),("@version",currentVersion));
        if(updated==0) { tx.Rollback(); return StatusCode(StatusCodes.Status409Conflict,new { message="Outra sessão atualizou a execução durante a conclusão. Recarregue e tente novamente.", rowVersion=currentVersion }); }
        // A slot is marked completed_late when it has a non-empty due_at that is earlier than the
        // current time. Otherwise it is marked completed.
        Execute(conn,@"UPDATE mc_schedule_slots SET status=CASE WHEN due_at<>'' AND datetime('now')>datetime(due_at) THEN 'completed_late' ELSE 'completed' END,completed_at=CURRENT_TIMESTAMP WHERE execution_id=@id AND tenant=@tenant",("@id",id),("@tenant",Empresa));
        tx.Commit();
        // The workflow calls run after the commit on the same connection, so an exception in them
        // cannot undo the completion that was already stored.
        MyCheckListWorkflowEngine.AdvanceByChecklistExecution(conn,Empresa,id,Usuario);
        MyCheckListWorkflowEngine.StartMatchingTriggers(conn,Empresa,Modulo,checklistId,id,fail>0,requiresAi,Usuario);
        // The inner join returns only questions that have a stored answer row for this execution.
        // evidence_url points at the EvidenceContent route.
        var rows = Query(conn,@"SELECT a.id answer_id,q.id question_id,q.label,q.rule_operator,q.expected_value,q.expected_value_to,
            a.value,a.notes,a.is_nonconformity,a.evidence_id,a.ai_short_reason,a.ai_suggestion,a.final_compliance,
            CASE WHEN COALESCE(a.evidence_id,0)>0 THEN '/MyCheckList/api/evidence/'||a.evidence_id ELSE NULL END evidence_url
            FROM mc_questions q JOIN mc_answers a ON a.question_id=q.id AND a.execution_id=@execution
            WHERE q.checklist_id=@checklist ORDER BY q.sort_order,q.id",
            ("@execution",id),("@checklist",checklistId));
        // Rows marked nao_aplicavel, or whose value is "N/A", are counted here even though they
        // are already included in answered.
        var notApplicable = rows.Count(x=>string.Equals(Convert.ToString(x["final_compliance"]),"nao_aplicavel",StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(x["value"]),"N/A",StringComparison.OrdinalIgnoreCase));
        // For example, 10 answered, 2 failing and 1 not applicable gives 7 evaluated. The floor of
        // 0 covers answers that are counted both as failing and as not applicable.
        var evaluated = Math.Max(0, answered - fail - notApplicable);
        // An unparseable started_at falls back to now, which gives a duration of 0.
        var startedAt=DateTime.TryParse(Convert.ToString(info["started_at"]), out var parsedStart) ? parsedStart : DateTime.Now;
        var durationMinutes=Math.Max(0,Math.Round((DateTime.Now-startedAt).TotalMinutes,1));
        // reason uses ai_short_reason when it is present, otherwise ai_suggestion, otherwise an
        // empty string. label falls back to "Item".
        var nonConformities=rows.Where(x=>Convert.ToInt32(x["is_nonconformity"] ?? 0)==1).Select(x=>new{answerId=Convert.ToInt64(x["answer_id"]),questionId=Convert.ToInt64(x["question_id"]),label=Convert.ToString(x["label"]) ?? "Item",value=Convert.ToString(x["value"]) ?? "",notes=Convert.ToString(x["notes"]) ?? "",expected=DescribeExpectedRule(x),evidenceId=Convert.ToInt64(x["evidence_id"] ?? 0),evidenceUrl=Convert.ToString(x["evidence_url"]),reason=(string.IsNullOrEmpty(Convert.ToString(x["ai_short_reason"])) ? Convert.ToString(x["ai_suggestion"]) : Convert.ToString(x["ai_short_reason"])) ?? ""}).ToList();
        return Json(new { ok=true,executionId=id,checklist=Convert.ToString(info["checklist_name"]),score,answered,evaluated,notApplicable,fail,durationMinutes,reportEnabled=Convert.ToInt32(info["report_enabled"] ?? 0)==1,nonConformities });
    }

    [HttpPost("api/executions/{id:long}/cancel")]
    public IActionResult CancelExecution(long id,[FromBody] CancelExecutionInput input)
    {
        if(!IsAdmin) return Forbid();
        // The reason-code whitelist ignores case.
        var accepted=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"technical_error","duplicate","operator_unable","operational","other"};
        if(string.IsNullOrWhiteSpace(input.ReasonCode) || !accepted.Contains(input.ReasonCode))
            return BadRequest(new { message="Informe um motivo válido para o cancelamento." });
        EnsureDatabase(); using var conn=Open(); using var tx=conn.BeginTransaction();
        // When IgnoreIndicators is not sent, it defaults to true only for technical_error or
        // duplicate. This pattern compares exact case, so "Duplicate" passes the whitelist but
        // defaults to false.
        var ignore = input.IgnoreIndicators ?? (input.ReasonCode is "technical_error" or "duplicate");
        // The subquery limits cancellation to checklists of the current module. completed_at is
        // stamped as well as cancelled_at.
        var updated=Execute(conn,@"UPDATE mc_executions SET status='cancelled',cancelled_at=CURRENT_TIMESTAMP,cancelled_by=@user,cancel_reason_code=@reason,cancel_notes=@notes,ignore_indicators=@ignore,completed_at=CURRENT_TIMESTAMP WHERE id=@id AND tenant=@tenant AND checklist_id IN(SELECT id FROM mc_checklists WHERE module=@module) AND status='in_progress'",
            ("@user",Usuario),("@reason",input.ReasonCode),("@notes",input.Notes ?? ""),("@ignore",ignore?1:0),("@id",id),("@tenant",Empresa),("@module",Modulo));
        // Returning here leaves the transaction uncommitted, so disposing it rolls it back.
        if(updated==0) return BadRequest(new { message="A execução não está em andamento ou já foi encerrada." });
        Execute(conn,"UPDATE mc_schedule_slots SET status='cancelled',completed_at=CURRENT_TIMESTAMP WHERE execution_id=@id AND tenant=@tenant",("@id",id),("@tenant",Empresa));
        // An audit event stores the reason, the notes and the effective ignoreIndicators flag as
        // JSON metadata.
        Execute(conn,"INSERT INTO mc_execution_events(tenant,module,execution_id,event_type,actor,event_at,reason_code,notes,metadata_json) VALUES(@tenant,@module,@id,'cancelled',@actor,CURRENT_TIMESTAMP,@reason,@notes,@metadata)",
            ("@tenant",Empresa),("@module",Modulo),("@id",id),("@actor",Usuario),("@reason",input.ReasonCode),("@notes",input.Notes ?? ""),("@metadata",JsonSerializer.Serialize(new { ignoreIndicators=ignore })));
        tx.Commit();
        return Json(new { ok=true, ignoreIndicators=ignore });
    }

    [HttpPost("api/executions/{id:long}/evidence")]
    [RequestSizeLimit(50 * 1024 * 1024)]
    public async Task<IActionResult> UploadEvidence(long id,IFormFile file,long questionId)
    {
        EnsureDatabase(); if(file==null || file.Length==0) return BadRequest(new { message="Envie um arquivo válido." });
        using var conn=Open();
        var raw = Query(conn,@"SELECT q.type,e.executor FROM mc_executions e JOIN mc_questions q ON q.checklist_id=e.checklist_id WHERE e.id=@execution AND e.tenant=@tenant AND e.status='in_progress' AND q.id=@question",("@execution",id),("@tenant",Empresa),("@question",questionId)).FirstOrDefault();
        // Admins skip the executor check. Every failure returns the same message, whatever the
        // cause.
        if(raw==null || !IsAdmin && !string.Equals(Convert.ToString(raw["executor"]),Usuario,StringComparison.OrdinalIgnoreCase)) return BadRequest(new { message="Pergunta ou execução inválida." });
        var type=Convert.ToString(raw["type"]) ?? "";
        var mime=file.ContentType ?? "application/octet-stream";
        // video/webm and video/mp4 count as audio only when the question type is audio. For any
        // other question the same MIME type is classed as video.
        var isAudioUpload=mime.StartsWith("audio/",StringComparison.OrdinalIgnoreCase) || mime.Equals("application/ogg",StringComparison.OrdinalIgnoreCase) || (type=="audio" && (mime.Equals("video/webm",StringComparison.OrdinalIgnoreCase) || mime.Equals("video/mp4",StringComparison.OrdinalIgnoreCase)));
        // Classification is checked in the order image, audio, video, and anything else falls back
        // to file.
        var mediaType=mime.StartsWith("image/",StringComparison.OrdinalIgnoreCase)?"image":isAudioUpload?"audio":mime.StartsWith("video/",StringComparison.OrdinalIgnoreCase)?"video":"file";
        // A "file" question accepts any upload, and an unrecognised question type rejects every
        // upload.
        bool typeOk=type switch
        {
            "photo" => mediaType=="image",
            "video" => mediaType=="video",
            "photo_video" => mediaType is "image" or "video",
            "audio" => mediaType=="audio",
            "file" => true,
            _ => false
        };
        if(!typeOk) return BadRequest(new { message = type=="photo_video" ? "Envie uma foto ou um vídeo válido." : $"O arquivo enviado não corresponde ao tipo de resposta {type}." });
        // Files are grouped per tenant and per execution under the mpathr root. The directory is
        // created when it is missing.
        var dir=Path.Combine(mpathr(),"upload","mychecklist",Empresa,id.ToString()); Directory.CreateDirectory(dir);
        var ext=Path.GetExtension(file.FileName).ToLowerInvariant();
        var allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase){".jpg",".jpeg",".png",".webp",".mp4",".webm",".mov",".mp3",".wav",".ogg",".m4a",".pdf"};
        // An extension outside the list is replaced with a default for the media type. For
        // example, an image named scan.tiff is stored as .jpg.
        if(!allowed.Contains(ext))
            ext = mediaType switch { "image"=>".jpg", "video"=>".mp4", "audio"=>".webm", _=>".bin" };
        // The stored name is a new GUID in N format (32 hex digits) plus the extension, so the
        // uploaded file name never becomes part of the path. The original name is kept only in the
        // database.
        var name=$"{Guid.NewGuid():N}{ext}";
        // The file is written to disk before its row is inserted, and no transaction ties the two
        // together.
        var path=Path.Combine(dir,name); await using(var stream=System.IO.File.Create(path)) await file.CopyToAsync(stream);
        // The relative path uses forward slashes. EvidenceContent converts them back to the
        // platform separator.
        var relative=$"/upload/mychecklist/{Empresa}/{id}/{name}";
        var evidenceId=ExecuteInsert(conn,@"INSERT INTO mc_evidence(tenant,execution_id,question_id,media_type,file_name,file_path,mime_type,file_size,source,created_at) VALUES(@tenant,@execution,@question,@media,@name,@path,@mime,@size,'web',CURRENT_TIMESTAMP)",("@tenant",Empresa),("@execution",id),("@question",questionId),("@media",mediaType),("@name",file.FileName),("@path",relative),("@mime",mime),("@size",file.Length));
        var transcript="";
        var transcriptConfidence="";
        if(mediaType=="audio")
        {
            // transcriptStatus is stored as "unavailable" whenever the returned transcript is
            // blank.
            var transcribed=await TranscribeExecutionAudio(path,file.FileName,mime,file.Length);
            transcript=transcribed.Transcript;
            transcriptConfidence=transcribed.Confidence;
            Execute(conn,"UPDATE mc_evidence SET metadata_json=@metadata WHERE id=@id AND tenant=@tenant",("@metadata",JsonSerializer.Serialize(new { transcript,transcriptStatus=string.IsNullOrWhiteSpace(transcript)?"unavailable":"completed",transcriptConfidence })),("@id",evidenceId),("@tenant",Empresa));
        }
        return Json(new { ok=true, evidenceId, url=relative, mediaType, transcript, transcriptConfidence });
    }

    /// <summary>
    /// A file is returned only if its evidence row matches the tenant and the module, and the
    /// caller is either an admin or the execution's executor, compared without case.
    /// </summary>
    [HttpGet("api/evidence/{id:long}")]
    public IActionResult EvidenceContent(long id)
    {
        EnsureDatabase(); using var conn=Open();
        var item=Query(conn,@"SELECT v.* FROM mc_evidence v JOIN mc_executions e ON e.id=v.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE v.id=@id AND v.tenant=@tenant AND ch.module=@module AND (@admin=1 OR lower(e.executor)=lower(@user))",
            ("@id",id),("@tenant",Empresa),("@module",Modulo),("@admin",IsAdmin?1:0),("@user",Usuario)).FirstOrDefault();
        if(item==null) return NotFound();
        var relative=Convert.ToString(item["file_path"]) ?? "";
        // The stored relative path is resolved to an absolute path under mpathr. If the result
        // falls outside that root, for example through ".." segments, or the file is missing, the
        // response is 404.
        var path=Path.GetFullPath(Path.Combine(mpathr(),relative.TrimStart('/','\\').Replace('/',Path.DirectorySeparatorChar)));
        var root=Path.GetFullPath(mpathr());
        if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) return NotFound();
        // The download keeps the original uploaded file name and the stored MIME type.
        return PhysicalFile(path,Convert.ToString(item["mime_type"]) ?? "application/octet-stream",Path.GetFileName(Convert.ToString(item["file_name"])));
    }

    [HttpPost("api/copilot/feedback")]
    public IActionResult CopilotFeedback([FromBody] CopilotFeedbackInput input)
    {
        EnsureDatabase(); using var conn=Open();
        // The row is written with the current tenant and user. Null rating and reason are stored
        // as empty strings.
        Execute(conn,"INSERT INTO mc_copilot_feedback(tenant,execution_id,question_id,insight_id,user_name,rating,reason,created_at) VALUES(@tenant,@execution,@question,@insight,@user,@rating,@reason,CURRENT_TIMESTAMP)",
            ("@tenant",Empresa),("@execution",input.ExecutionId),("@question",input.QuestionId),("@insight",input.InsightId),("@user",Usuario),("@rating",input.Rating ?? ""),("@reason",input.Reason ?? ""));
        return Json(new { ok=true });
    }

    /// <summary>
    /// A report can only be requested once the execution is completed. It is inserted with status
    /// 'requested'.
    /// </summary>
    [HttpPost("api/executions/{id:long}/reports")]
    public IActionResult RegisterReport(long id,[FromBody] ReportSnapshotInput input)
    {
        EnsureDatabase(); using var conn=Open();
        var item=Query(conn,"SELECT e.id,c.report_prompt FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.id=@id AND e.tenant=@tenant AND e.status='completed'",("@id",id),("@tenant",Empresa)).FirstOrDefault();
        if(item==null) return BadRequest(new { message="A execução precisa estar concluída." });
        // The checklist's current report_prompt is copied into the report, so later edits to the
        // prompt do not change it. format defaults to "presentation" and the snapshot to "{}".
        var reportId=ExecuteInsert(conn,"INSERT INTO mc_reports(tenant,execution_id,status,format,snapshot_json,prompt_snapshot,created_at) VALUES(@tenant,@execution,'requested',@format,@snapshot,@prompt,CURRENT_TIMESTAMP)",("@tenant",Empresa),("@execution",id),("@format",input.Format ?? "presentation"),("@snapshot",input.SnapshotJson ?? "{}"),("@prompt",Convert.ToString(item["report_prompt"]) ?? ""));
        return Json(new { ok=true,reportId });
    }

    [HttpGet("api/assignment-options")]
    public IActionResult AssignmentOptions()
    {
        if (!IsAdmin) return Forbid();
        var users = new List<object>();
        // Users come from the administrator user table for the tenant. Rows with a blank Nome are
        // skipped, and the trimmed login is used both as the identifier and as paramValue.
        var userRows = ObtenhaClientesDatatableUsuariosAdministradores(Empresa);
        if (userRows != null)
        {
            foreach (DataRow row in userRows.Rows)
            {
                var login = Convert.ToString(row["Nome"])?.Trim();
                if (string.IsNullOrWhiteSpace(login)) continue;
                users.Add(new { login, name = FriendlyUserText(Convert.ToString(row["Amigavel"]), login), paramValue = login });
            }
        }
        // Single quotes are doubled because the tenant value is placed inside string literals in
        // the two queries below.
        var escaped = Empresa.Replace("'", "''");
        // Profiles and groups are each read through their own connection string, with empty names
        // left out.
        var profiles = ReadDistinctValues("SELECT DISTINCT perfil FROM perfil WHERE empresa='" + escaped + "' AND perfil<>'' ORDER BY perfil", fconexaop(), "perfil");
        var groups = ReadDistinctValues("SELECT DISTINCT nome FROM grupos WHERE empresa='" + escaped + "' AND nome<>'' ORDER BY nome", fconexaogr(), "nome");
        return Json(new { users, profiles, groups });
    }
    #endregion
}
