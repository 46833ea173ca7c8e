/*
 * Answers administrators' questions about checklist executions through an AI model, and turns
 * recorded audio answers into text through the OpenAI transcription endpoint. CopilotQuery reads
 * executions, the most frequent nonconformity items and per-person expected-execution totals for
 * one period from SQLite. It then records a conversation, a scope snapshot and the user's message,
 * asks the model through DefaultWebController.AcessarIA, and stores and returns the answer.
 * TranscribeExecutionAudio wraps TranscribeAudio, which never throws and reports each failure as
 * empty text plus a user-facing message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Primitives;
using RestSharp;
using System.Data;
using System.Net.Mail;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class MyCheckListController : MyCheckListModuleController
    {
        /// <summary>
        /// Only administrators may ask, and a blank question is rejected before the database is
        /// touched.
        /// </summary>
        [HttpPost("CopilotQuery/{EMP}")]
        public async Task<IActionResult> CopilotQuery([FromBody] CopilotQueryInput input)
        {
            if (!IsAdmin) return Forbid();
            if (string.IsNullOrWhiteSpace(input.Question)) return BadRequest(new { message = "Informe a pergunta." });
            EnsureDatabase();
            using var connection = Open();
            // Every client-supplied filter depends on this flag. When it is off, the period is the
            // 30 days ending now, and the checklist, executor and status filters are ignored.
            var periodPolicyEnabled = FeatureEnabled(connection, "ChecklistV6.AdminCopilotFilters");
            // Adding one day and subtracting one tick makes the end the last instant of the chosen
            // date, so executions from the whole final day are included.
            var end = periodPolicyEnabled && input.PeriodEnd.HasValue ? input.PeriodEnd.Value.Date.AddDays(1).AddTicks(-1) : DateTime.Now;
            // The default start is 29 days before the end's date, giving 30 calendar days counting
            // the end day.
            var start = periodPolicyEnabled && input.PeriodStart.HasValue ? input.PeriodStart.Value.Date : end.Date.AddDays(-29);
            if (start > end) return BadRequest(new { message = "Período inválido." });
            // Dates are sent in the sortable "s" format so SQLite's datetime() can compare them
            // with the stored text. That format drops fractions, so an end of 23:59:59.9999999
            // becomes 23:59:59.
            var q = new List<(string, object)>{("@tenant",Empresa),("@module",Modulo),("@start",start.ToString("s")),("@end",end.ToString("s"))};
            var extra = "";
            // Each logical id gets its own numbered parameter, so two ids produce "IN
            // (@logical0,@logical1)" and the values never enter the SQL text. A null or empty list
            // adds no clause.
            if (periodPolicyEnabled && input.ChecklistLogicalIds?.Count>0){var names=new List<string>();for(var i=0;i<input.ChecklistLogicalIds.Count;i++){var p=$"@logical{i}";names.Add(p);q.Add((p,input.ChecklistLogicalIds[i]));}extra+=" AND c.logical_id IN ("+string.Join(',',names)+")";}
            var executor = "";
            // Both sides are lowered, so the executor match ignores case.
            if (periodPolicyEnabled && !string.IsNullOrWhiteSpace(input.Executor)) { executor = " AND lower(e.executor)=lower(@executor)"; q.Add(("@executor", input.Executor!)); }
            var status = "";
            if (periodPolicyEnabled && !string.IsNullOrWhiteSpace(input.Status)) { status = " AND e.status=@status"; q.Add(("@status", input.Status!)); }
            // The correlated subquery counts nonconformity answers per execution. This query and
            // the next share the same parameter list and filter fragments.
            var executions = Query(connection,$"SELECT e.id,e.checklist_id,c.logical_id,c.name,c.version,e.executor,e.status,e.started_at,e.completed_at,e.score,(SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nonconformities FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.tenant=@tenant AND c.module=@module AND datetime(e.started_at) BETWEEN datetime(@start) AND datetime(@end){extra}{executor}{status} ORDER BY e.started_at",q.ToArray());
            // Keeps the ten items with the most nonconformities under the same filters, highest
            // count first.
            var failures = Query(connection,$"SELECT q.field_key,q.label,COUNT(*) count FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id JOIN mc_executions e ON e.id=a.execution_id JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.tenant=@tenant AND c.module=@module AND a.is_nonconformity=1 AND datetime(e.started_at) BETWEEN datetime(@start) AND datetime(@end){extra}{executor}{status} GROUP BY q.field_key,q.label ORDER BY count DESC LIMIT 10",q.ToArray());
            // Uses its own parameters, so only tenant, module and period apply here. The
            // checklist, executor and status filters never narrow the per-person totals.
            var people = Query(connection,"SELECT subject_value person,COUNT(*) expected,SUM(CASE WHEN status IN('completed_on_time','completed_late') THEN 1 ELSE 0 END) completed,SUM(CASE WHEN status IN('missed','open_overdue') THEN 1 ELSE 0 END) pending FROM mc_expected_executions WHERE tenant=@tenant AND module=@module AND datetime(available_from) BETWEEN datetime(@start) AND datetime(@end) GROUP BY subject_value ORDER BY pending DESC",new(string,object)[]{("@tenant",Empresa),("@module",Modulo),("@start",start.ToString("s")),("@end",end.ToString("s"))});
            var logicalCount = executions.Select(x=>Convert.ToString(x["logical_id"])).Distinct().Count();
            var versionCount = executions.Select(x=>$"{x["logical_id"]}:{x["version"]}").Distinct().Count();
            // If logical id A appears with versions 1 and 2, versionCount is 2 and logicalCount is
            // 1, so the note saying versions were merged by lineage is added.
            var lineageNote = versionCount>logicalCount ? " A composição de ao menos um checklist mudou no período; versões foram agregadas pela mesma linhagem." : "";
            var context=$"Contexto analisado: {logicalCount} checklist(s) · {executions.Count} execução(ões) · {start:dd/MM/yyyy} a {end:dd/MM/yyyy}.{lineageNote}";
            // This object is serialized and handed to the model as the structured facts it may
            // use.
            var prompt=new { context, start, end, executions, failures, people };
            // A bar-chart description is built only when its flag is on and at least one failure
            // exists. Otherwise the string stays empty.
            var visualization = FeatureEnabled(connection,"ChecklistV7.LightweightVisualizations") && failures.Count>0 ? JsonSerializer.Serialize(new{kind="bars",title="Não conformidades por item",labels=failures.Select(x=>Convert.ToString(x["label"])),values=failures.Select(x=>Convert.ToInt32(x["count"]))}) : "";
            var conversationId=input.ConversationId;
            // Id 0 starts a new conversation, titled with the trimmed question cut to its first 70
            // characters.
            if(conversationId==0){conversationId=ExecuteInsert(connection,"INSERT INTO mc_copilot_conversations(tenant,module,user_id,title,created_at,updated_at,last_message_at) VALUES(@tenant,@module,@user,@title,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)",("@tenant",Empresa),("@module",Modulo),("@user",Usuario),("@title",input.Question.Trim().Length>70?input.Question.Trim()[..70]:input.Question.Trim()));}
            else { var owned=Query(connection,"SELECT id FROM mc_copilot_conversations WHERE id=@id AND tenant=@tenant AND module=@module AND user_id=@user",("@id",conversationId),("@tenant",Empresa),("@module",Modulo),("@user",Usuario)); if(!owned.Any()) return Forbid(); }
            // The snapshot records the scope of this answer. Requested ids are stored as a comma
            // list, empty when none were given, along with the distinct (logical id, version)
            // pairs actually found and the executor and status as received.
            var scopeSnapshotId=ExecuteInsert(connection,"INSERT INTO mc_copilot_scope_snapshots(tenant,module,conversation_id,checklist_logical_ids,versions_json,period_start,period_end,filters_json,execution_count,created_at) VALUES(@tenant,@module,@conversation,@logical,@versions,@start,@end,@filters,@count,CURRENT_TIMESTAMP)",("@tenant",Empresa),("@module",Modulo),("@conversation",conversationId),("@logical",string.Join(',',input.ChecklistLogicalIds??new List<string>())),("@versions",JsonSerializer.Serialize(executions.Select(x=>new{logical_id=x["logical_id"],version=x["version"]}).Distinct())),("@start",start.ToString("s")),("@end",end.ToString("s")),("@filters",JsonSerializer.Serialize(new{input.Executor,input.Status})),("@count",executions.Count));
            // The question is stored and linked to the snapshot before the model is called.
            Execute(connection,"INSERT INTO mc_copilot_messages(conversation_id,role,content,created_at,scope_snapshot_id) VALUES(@conversation,'User',@content,CURRENT_TIMESTAMP,@scope)",("@conversation",conversationId),("@content",input.Question.Trim()),("@scope",scopeSnapshotId));
            // The system instruction (in Portuguese) limits the answer to the supplied facts. The
            // question and context summary form the user text, and the serialized prompt goes as
            // data.
            var controller=new DefaultWebController{ControllerContext=ControllerContext};var ai=await controller.AcessarIA("Você é o copiloto administrativo do MyCheckList. Responda somente com os fatos estruturados fornecidos. Diferencie fato de tendência, cite o período, não invente causas e não exponha raciocínio interno.",input.Question+"\n\n"+context,JsonSerializer.Serialize(prompt),"",false,false,null,null,null,false);
            // The reply is unwrapped according to the action result type. Any other result type
            // falls back to a fixed "could not get the answer" text.
            object? value=ai is JsonResult j?j.Value:ai is ContentResult c?c.Content:ai is ObjectResult o?o.Value:"Não foi possível obter a resposta.";
            var answer = NormalizeCopilotAnswer(ExtractAiMessage(value));
            // The answer is stored with the same snapshot, a fixed list of source tables as
            // evidence and the visualization string. The conversation's timestamps are then moved
            // forward.
            Execute(connection,"INSERT INTO mc_copilot_messages(conversation_id,role,content,created_at,scope_snapshot_id,evidence_refs_json,visualization_json) VALUES(@conversation,'Assistant',@content,CURRENT_TIMESTAMP,@scope,@evidence,@visualization)",("@conversation",conversationId),("@content",answer),("@scope",scopeSnapshotId),("@evidence",JsonSerializer.Serialize(new{sources=new[]{"mc_executions","mc_answers","mc_questions"}})),("@visualization",visualization));Execute(connection,"UPDATE mc_copilot_conversations SET updated_at=CURRENT_TIMESTAMP,last_message_at=CURRENT_TIMESTAMP WHERE id=@id",("@id",conversationId));
            // The visualization is parsed back so the response carries a JSON object instead of a
            // string, or null when there is none.
            return Json(new{ok=true,conversationId,answer,context,visualization=string.IsNullOrWhiteSpace(visualization)?null:JsonSerializer.Deserialize<object>(visualization)});
        }

        /// <summary>
        /// Transcribes an audio answer for its evidence record. The transcription service reports
        /// no score, so the confidence says only whether a text came back.
        /// </summary>
        private async Task<(string Transcript, string Confidence)> TranscribeExecutionAudio(string path, string originalName, string mime, long length)
        {
            // The error message is discarded. Confidence is "transcribed" whenever non-blank text
            // came back, and empty otherwise.
            var (text, _) = await TranscribeAudio(path, mime, originalName, length);
            return (text, string.IsNullOrWhiteSpace(text) ? "" : "transcribed");
        }

        private async Task<(string Text, string Error)> TranscribeAudio(string path, string mime, string originalName, long length)
        {
            // The limit is 26,214,400 bytes. Larger files are skipped without any request.
            if (length > 25 * 1024 * 1024) return ("", "O áudio foi armazenado, mas excede 25 MB e não pôde ser transcrito.");
            var secret = fgptkey(Empresa, Usuario);
            // A blank key for this tenant and user means transcription is treated as not
            // configured.
            if (string.IsNullOrWhiteSpace(secret)) return ("", "O áudio foi armazenado, mas a transcrição por IA não está configurada.");
            try
            {
                // A new client is created per call with a two-minute timeout. A timeout surfaces
                // as an exception and is handled by the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
                using var form = new MultipartFormDataContent();
                await using var file = System.IO.File.OpenRead(path);
                using var content = new StreamContent(file);
                // MIME parameters are dropped, so "audio/webm;codecs=opus" is sent as
                // "audio/webm".
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime.Split(';', 2)[0]);
                var safeName = Path.GetFileName(originalName);
                // Only the name part of the path is kept. A name without an extension gets
                // ".webm", so "answer" becomes "answer.webm".
                if (string.IsNullOrWhiteSpace(Path.GetExtension(safeName))) safeName += ".webm";
                form.Add(content, "file", safeName);
                form.Add(new StringContent("gpt-4o-mini-transcribe"), "model");
                form.Add(new StringContent("pt"), "language");
                using var response = await http.PostAsync("https://api.openai.com/v1/audio/transcriptions", form);
                if (!response.IsSuccessStatusCode)
                {
                    // Only the status code, MIME type and request trace id are logged, not the
                    // response body.
                    grava_log("Falha na transcrição de resposta MyCheck", $"request={HttpContext.TraceIdentifier}; HTTP {(int)response.StatusCode}; MIME={mime}", "", 0);
                    return ("", "O áudio foi armazenado, mas não pôde ser transcrito agora.");
                }
                using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A missing or null "text" property yields empty text with no error, so the caller
                // gets no transcript and no message.
                return (json.RootElement.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "", "");
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening the file, the network, a timeout or parsing,
                // is logged and mapped to the same generic message instead of being rethrown.
                grava_log("Erro na transcrição de resposta MyCheck", $"request={HttpContext.TraceIdentifier}; MIME={mime}; {ex.Message}", "", 0);
                return ("", "O áudio foi armazenado, mas não pôde ser transcrito agora.");
            }
        }
    }
}
