/*
 * Serves one checklist execution as a self-contained HTML report, or as a PDF rendered from that
 * same HTML. Both endpoints open a fresh SQLite connection through Open and then call BuildHtml.
 * BuildHtml loads the execution scoped by tenant and module, and by executor for non-admins, and
 * returns null when nothing matches so the action answers 404. It then reads every question of the
 * checklist with its answer and evidence through Rows. Photos are inlined as base64 after
 * MediaPath confines their paths to the media root. Counts, percentages and fixed Portuguese texts
 * are derived from the nonconformity flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TelleNo.Architecture.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    [Route("MyCheckList/api/reports")]
    public sealed class MyCheckListReportController : MyCheckListModuleController
    {
        /// <summary>
        /// Resolution order is context value, then session, then the empty string; an empty tenant
        /// only matches rows stored with an empty tenant.
        /// </summary>
        private string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
        private string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
        /// <summary>
        /// Falls back to the "modulo" query parameter; when that is absent too, ToString on the
        /// empty query value gives "".
        /// </summary>
        private string Modulo => ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString();
        
        private bool IsAdmin => MyCheckCanManageApplication;
        /// <summary>
        /// The caller owns and disposes the returned connection; the schema check runs on every
        /// open, before any query.
        /// </summary>
        private SqliteConnection Open()
        {
            var c = new SqliteConnection("Data Source=" + fmychecklistpath());
            c.Open();
            MyCheckListAdvancedSchema.Ensure(c);
            return c;
        }

        /// <summary>
        /// Answers 404 when the execution does not exist, lies in another tenant or module, or
        /// belongs to another executor and the user is not an admin.
        /// </summary>
        [HttpGet("executions/{id:long}/html")]
        public IActionResult Html(long id)
        {
            using var c = Open();
            var html = BuildHtml(c, id);
            return html == null ? NotFound() : Content(html, "text/html", Encoding.UTF8);
        }

        [HttpGet("executions/{id:long}/pdf")]
        public IActionResult Pdf(long id)
        {
            using var c = Open();
            var html = BuildHtml(c, id);
            if (html == null) return NotFound();
            try
            {
                var pdf = MyCheckListDocumentRenderer.HtmlToPdf(html);
                // An empty byte array is turned into an exception so it reaches the catch below
                // instead of being sent as a blank file.
                if (pdf.Length == 0) throw new InvalidDataException("Conversor retornou PDF vazio.");
                return File(pdf, "application/pdf", $"MyCheckList-{id}.pdf");
            }
            catch (Exception ex)
            {
                // The same trace identifier goes into the log and the response, so a correlationId
                // reported by a user can be matched to the full exception text, which stays out of
                // the response.
                var trace = HttpContext.TraceIdentifier;
                grava_log("Erro ao gerar PDF MyCheck", $"correlation={trace}; execution={id}; {ex}", "", 0);
                return StatusCode(500, new { message = "Não foi possível gerar o PDF. Tente novamente ou utilize a versão HTML.", correlationId = trace });
            }
        }
        private string BuildHtml(SqliteConnection c, long id)
        {
            // The @admin flag 1 short-circuits the executor check; otherwise the executor is
            // compared case-insensitively by lowering both sides. The tenant and module filters
            // apply in every case.
            var e = Row(c, "SELECT e.*,ch.name checklist_name,ch.description,ch.version,ch.logical_id FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE e.id=@id AND e.tenant=@tenant AND ch.module=@module AND (@admin=1 OR lower(e.executor)=lower(@user))", ("@id", id), ("@tenant", Empresa), ("@module", Modulo), ("@admin", IsAdmin ? 1 : 0), ("@user", Usuario));
            if (e == null) return null;
            // The LEFT JOINs keep every question of the checklist, including unanswered ones,
            // whose answer and evidence columns come back null. Sorting by id after sort_order
            // keeps ties in a stable order.
            var items = Rows(c, "SELECT q.label,q.type,a.value,a.notes,a.is_nonconformity,a.answered_at,a.evidence_id,a.ai_suggested_compliance,a.ai_confidence,a.ai_short_reason,a.final_compliance,a.confirmed_by_user,a.ai_provider,a.ai_model,v.file_path,v.mime_type FROM mc_questions q LEFT JOIN mc_answers a ON a.question_id=q.id AND a.execution_id=@id LEFT JOIN mc_evidence v ON v.id=a.evidence_id WHERE q.checklist_id=@checklist ORDER BY q.sort_order,q.id", ("@id", id), ("@checklist", e["checklist_id"]));
            // Every database value passes through this before entering the HTML; null becomes ""
            // through Convert.ToString.
            Func<object,string> enc = x => WebUtility.HtmlEncode(Convert.ToString(x));
            var body = new StringBuilder();
            foreach (var i in items)
            {
                string img = "";
                if (Convert.ToString(i["type"]) == "photo")
                {
                    // A positive evidence id takes precedence over the text value. If its file
                    // cannot be resolved, the item shows neither an image nor the legacy text.
                    if (i["evidence_id"] != null && Convert.ToInt64(i["evidence_id"]) > 0)
                    {
                        var path = MediaPath(Convert.ToString(i["file_path"]));
                        if (path != null)
                        {
                            var mime = Convert.ToString(i["mime_type"]);
                            if (string.IsNullOrEmpty(mime)) mime = "image/jpeg";
                            // The whole file is read and inlined, so the report needs no further
                            // requests, but it grows by about four thirds of each photo's size.
                            img = $"<div class='photo-title'>Evidência fotográfica</div><img class='photo' src='data:{enc(mime)};base64,{Convert.ToBase64String(System.IO.File.ReadAllBytes(path))}'>";
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(Convert.ToString(i["value"])))
                        img = "<div class='legacy'>Resposta legada: " + enc(i["value"]) + "</div>";
                }
                // The AI block appears only when a suggestion is stored. Confidence is treated as
                // a fraction, so 0.87 shows as 87%, and a null confidence shows as 0%.
                string ai = !string.IsNullOrWhiteSpace(Convert.ToString(i["ai_suggested_compliance"])) ? $"<div class='ai'><b>Análise por IA</b><br>Situação sugerida: {enc(i["ai_suggested_compliance"])} · Confiança: {Math.Round(Convert.ToDouble(i["ai_confidence"]??0)*100)}%<br>Motivo: {enc(i["ai_short_reason"])}<br><b>Resultado final: {enc(i["final_compliance"])}</b>{(Convert.ToInt32(i["confirmed_by_user"]??0)==1?" · confirmado por pessoa":"")}<br><small>{enc(i["ai_provider"])} {enc(i["ai_model"])}</small></div>" : "";
                // Only a flag equal to 1 marks a nonconformity; null or any other value renders as
                // "Conforme" with the ok border.
                body.Append($"<section class='item {(Convert.ToInt32(i["is_nonconformity"]??0)==1?"nc":"ok")}'><h3>{enc(i["label"])}</h3>{img}<p><b>Resposta:</b> {enc(i["value"])}<br><b>Observação:</b> {enc(i["notes"])}<br><b>Data/hora:</b> {enc(i["answered_at"])} · <b>Executor:</b> {enc(e["executor"])}<br><b>Situação:</b> {(Convert.ToInt32(i["is_nonconformity"]??0)==1?"Não conforme":"Conforme")}</p>{ai}</section>");
            }
            // evaluated counts every question row, answered or not, so unanswered questions count
            // as conformant.
            int evaluated = items.Count; int ncs = items.Count(x => Convert.ToInt32(x["is_nonconformity"] ?? 0) == 1); int conformant = Math.Max(0, evaluated - ncs);
            // The score comes from the execution row and is not recomputed. Example: 8 items with
            // 3 nonconformities give conformant 5; Math.Round(62.5) rounds to even, so conformPct
            // 62 and ncPct 38.
            double score = Convert.ToDouble(e["score"] ?? 0); double conformPct = evaluated == 0 ? 0 : Math.Round(conformant * 100.0 / evaluated); double ncPct = evaluated == 0 ? 0 : 100 - conformPct;
            string interpretation = evaluated == 0 ? "A execução não possui itens avaliados." : ncs == 0 ? $"Foram avaliados {evaluated} item(ns), sem não conformidade registrada." : $"Foram avaliados {evaluated} item(ns), com {ncs} não conformidade(s) que exigem acompanhamento.";
            string analysis = ncs == 0 ? "O resultado desta execução indica conformidade integral nos itens registrados. Esta leitura vale somente para esta execução." : $"A execução registrou {ncs} desvio(s). Priorize a análise das evidências e observações destacadas; o relatório não presume causas não registradas.";
            // Lists at most the first five nonconforming items, in question order.
            string recommendations = ncs == 0 ? "<li>Manter o padrão atual e a periodicidade de verificação.</li><li>Preservar as evidências para rastreabilidade.</li>" : string.Join("", items.Where(x => Convert.ToInt32(x["is_nonconformity"] ?? 0) == 1).Take(5).Select(x => "<li>Tratar e verificar novamente: " + enc(x["label"]) + "</li>"));
            string conclusion = ncs == 0 ? "Execução concluída sem desvios registrados." : "Execução concluída com pendências que devem ser tratadas e verificadas.";
            // Doubled braces are literal CSS braces inside the interpolated verbatim string. The
            // nonconformity bar is drawn at least 5% wide so it stays visible at 0%, while its
            // label shows the real percentage. The score bar width is clamped to 0–100. The
            // generation time uses the server's local clock. Each page section breaks onto a new
            // printed page.
            return $@"<!doctype html><html lang='pt-BR'><head><meta charset='utf-8'><title>{enc(e["checklist_name"])}</title><style>*{{box-sizing:border-box}}body{{font-family:Arial;color:#19324d;margin:0;background:#f4f7fb}}header,.page{{background:#fff;margin:0 auto 18px;max-width:1050px;padding:30px 38px}}header{{border-top:7px solid #4e80da;min-height:260px}}h1{{font-size:38px;margin:10px 0}}h2{{border-bottom:1px solid #d8e2ee;padding-bottom:9px}}.summary{{display:grid;grid-template-columns:repeat(4,1fr);gap:10px}}.metric,.item,.panel{{border:1px solid #d8e2ee;border-radius:12px;padding:15px}}.metric b{{font-size:20px}}.item{{break-inside:avoid;margin-bottom:13px;border-left:5px solid #3ba272}}.item.nc{{border-left-color:#d9363e}}.photo{{max-height:360px;max-width:100%;border-radius:9px}}.photo-title{{font-weight:bold;margin-bottom:7px}}.ai{{background:#f4f7fb;border-radius:9px;padding:12px}}.legacy{{background:#fff5e6;padding:10px}}.distribution{{display:grid;grid-template-columns:1fr 1fr;gap:14px}}.bar{{background:#e8eef5;border-radius:20px;height:24px;overflow:hidden}}.bar span{{color:#fff;display:block;height:100%;padding:4px 9px}}.okbar{{background:#3ba272}}.ncbar{{background:#d9363e}}small{{color:#667085}}@media print{{body{{background:#fff}}header,.page{{margin:0;max-width:none;page-break-after:always}}.page:last-child{{page-break-after:auto}}.item{{page-break-inside:avoid}}}}</style></head><body>
<header id='capa'><small>MYBI · MYCHECK · APRESENTAÇÃO EXECUTIVA</small><h1>{enc(e["checklist_name"])}</h1><p>{enc(e["description"])}</p><div>Versão V{enc(e["version"])} · Execução #{id}</div><p><b>{enc(Empresa)}</b> · Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}</p></header>
<section class='page' id='resumo-executivo'><h2>Resumo executivo</h2><p>{interpretation}</p><div class='summary'><div class='metric'><small>Executor</small><br><b>{enc(e["executor"])}</b></div><div class='metric'><small>Itens avaliados</small><br><b>{evaluated}</b></div><div class='metric'><small>Não conformidades</small><br><b>{ncs}</b></div><div class='metric'><small>Score</small><br><b>{score:0.##}%</b></div></div><p><small>Início: {enc(e["started_at"])} · Conclusão: {enc(e["completed_at"])}</small></p></section>
<section class='page' id='indicadores'><h2>KPIs, score e distribuição</h2><div class='distribution'><div class='panel'><h3>Conformes</h3><div class='bar'><span class='okbar' style='width:{conformPct}%'>{conformant} · {conformPct}%</span></div></div><div class='panel'><h3>Não conformes</h3><div class='bar'><span class='ncbar' style='width:{Math.Max(5,ncPct)}%'>{ncs} · {ncPct}%</span></div></div></div><h3>Gráfico de resultado</h3><div class='bar'><span class='okbar' style='width:{Math.Clamp(score,0,100)}%'>Score {score:0.##}%</span></div></section>
<section class='page' id='itens-avaliados'><h2>Itens avaliados e evidências</h2>{body}</section>
<section class='page' id='interpretacoes'><h2>Interpretações</h2><div class='panel'><p>{analysis}</p><small>Análise determinística baseada exclusivamente nas respostas desta execução. Partes inteligentes podem ser enriquecidas quando a IA estiver disponível.</small></div></section>
<section class='page' id='recomendacoes'><h2>Recomendações estratégicas</h2><ol>{recommendations}</ol></section>
<section class='page' id='conclusao'><h2>Conclusão</h2><p>{conclusion}</p><p><b>Score final: {score:0.##}%</b></p></section></body></html>";
        }
        /// <summary>
        /// Leading slashes are trimmed so Path.Combine does not treat the stored path as rooted.
        /// GetFullPath then resolves "..", so the prefix check compares the final location. For
        /// example, "/a/../b.jpg" becomes root/b.jpg. Blank paths, paths outside the root and
        /// missing files all give null.
        /// </summary>
        private string MediaPath(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            var root = Path.GetFullPath(mpathr());
            var full = Path.GetFullPath(Path.Combine(root, relative.TrimStart('/','\\').Replace('/', Path.DirectorySeparatorChar)));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(full) ? full : null;
        }
        /// <summary>
        /// Returns the first row, or null when the query matches nothing; the other rows are still
        /// read.
        /// </summary>
        private static Dictionary<string,object> Row(SqliteConnection c,string sql,params (string,object)[] p)=>Rows(c,sql,p).FirstOrDefault();
        /// <summary>
        /// Null parameter values are sent as DBNull, and database nulls become null entries. Keys
        /// are the reader's column names, so aliases such as checklist_name become keys, and a
        /// repeated column name keeps the last value read. All rows are loaded into memory before
        /// returning.
        /// </summary>
        private static List<Dictionary<string,object>> Rows(SqliteConnection c,string sql,params (string,object)[] p){using var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var x in p)cmd.Parameters.AddWithValue(x.Item1,x.Item2??DBNull.Value);using var r=cmd.ExecuteReader();var list=new List<Dictionary<string,object>>();while(r.Read()){var d=new Dictionary<string,object>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);list.Add(d);}return list;}
    }
}
