/*
 * Validates checklist answers and decides whether conditional questions apply. It also builds
 * Portuguese summary messages for admins and operators from counts of executions and
 * nonconformities, creates and advances scheduled execution slots, and cleans AI copilot replies.
 * Database reads and writes go through the shared Query, ExecuteScalar and Execute helpers, and
 * most queries are filtered by the current tenant (Empresa) and module (Modulo).
 * GenerateScheduleSlots writes slots with an initial status, and RefreshScheduleStates later moves
 * them from future to available to missed as time passes. EnsureOperationalDemoApplication
 * registers the demo module, authorizes the user, seeds data and then calls
 * EnsureIntelligencePackage, which copies template files and rewrites the dashboard XML.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public partial class MyCheckListController : MyCheckListModuleController
{
    /// <summary>
    /// Returns null when the answer is accepted, or a Portuguese error message otherwise. An
    /// uploaded evidence id counts as an answer. For example, a required photo question with an
    /// empty value and evidenceId 5 passes the required check and then the photo check, so the
    /// result is null.
    /// </summary>
    static string ValidateTypedAnswer(Dictionary<string, object> question, string value, long evidenceId)
    {
        var type = Convert.ToString(question["type"]) ?? "short_text";
        bool required = Convert.ToInt32(question["required"]) == 1;
        if (required && string.IsNullOrWhiteSpace(value) && evidenceId == 0) return "resposta obrigatória.";
        // An optional question left empty is accepted here, before any type-specific check, so
        // empty answers never reach the parsing below.
        if (string.IsNullOrWhiteSpace(value) && evidenceId == 0) return null;
        if (type == "photo")
        {
            // Photo answers are judged only by evidence, and the text value is ignored. A negative
            // evidenceId with an empty value gets past the checks above and is rejected here.
            if (evidenceId <= 0) return "esta pergunta exige uma foto.";
            return null;
        }
        if (type is "video" or "photo_video" or "audio" or "file")
        {
            if (evidenceId <= 0) return $"esta pergunta exige um arquivo do tipo {type}.";
            return null;
        }
        // Numbers are parsed with pt-BR rules and NumberStyles.Any, so "1.234,5" and values
        // carrying currency symbols or thousands separators are valid.
        if (type == "number" && !decimal.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out _)) return "informe um número válido.";
        if (type == "date" && !DateTime.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out _)) return "informe uma data válida.";
        // Time and datetime answers are parsed with the server's current culture, unlike date and
        // number, which use pt-BR.
        if (type == "time" && !TimeSpan.TryParse(value, out _)) return "informe uma hora válida.";
        if (type == "datetime" && !DateTime.TryParse(value, out _)) return "informe data e hora válidas.";
        var options = JsonSerializer.Deserialize<List<string>>(Convert.ToString(question["options_json"]) ?? "[]") ?? [];
        if (type == "single_choice" && !options.Contains(value, StringComparer.OrdinalIgnoreCase)) return "selecione uma opção válida.";
        // Multi-choice values are pipe-separated and every piece must match an option, ignoring
        // case. For example, "A|b" passes against options ["a","B"]. Pieces are not trimmed, so
        // "A| b" fails on " b".
        if (type == "multi_choice" && value.Split('|', StringSplitOptions.RemoveEmptyEntries).Any(v => !options.Contains(v, StringComparer.OrdinalIgnoreCase))) return "selecione apenas opções válidas.";
        // Any other type, such as plain text, accepts any non-empty value.
        return null;
    }
    /// <summary>
    /// A question without a condition_field_key, or whose source field_key matches no question, is
    /// always applicable. Otherwise the answer supplied for the source question is compared with
    /// condition_value under the chosen operator. Unknown or empty operators fall back to equality.
    /// </summary>
    static bool IsQuestionApplicable(Dictionary<string, object> question, List<Dictionary<string, object>> questions, Dictionary<long, AnswerInput> supplied)
    {
        var field = Convert.ToString(question.GetValueOrDefault("condition_field_key")) ?? "";
        if (string.IsNullOrWhiteSpace(field)) return true;
        var source = questions.FirstOrDefault(x => string.Equals(Convert.ToString(x.GetValueOrDefault("field_key")), field, StringComparison.OrdinalIgnoreCase));
        if (source is null) return true;
        // Answers are keyed by question id, and an unanswered source leaves answer null, which
        // compares as an empty string.
        supplied.TryGetValue(Convert.ToInt64(source["id"]), out var answer);
        var actual = (answer?.Value ?? "").Trim();
        var expected = (Convert.ToString(question.GetValueOrDefault("condition_value")) ?? "").Trim();
        var op = (Convert.ToString(question.GetValueOrDefault("condition_operator")) ?? "equals").Trim().ToLowerInvariant();
        // With "contains", the answer is split on '|' and trimmed. For example, an answer of "Não|
        // sim" with expected "Sim" is true because the comparison ignores case.
        return op switch
        {
            "not_equals" => !actual.Equals(expected, StringComparison.OrdinalIgnoreCase),
            "contains" => actual.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(expected, StringComparer.OrdinalIgnoreCase),
            "answered" => !string.IsNullOrWhiteSpace(actual),
            _ => actual.Equals(expected, StringComparison.OrdinalIgnoreCase)
        };
    }
    /// <summary>
    /// Produces a single overview insight for the whole module. reasonCode reports insufficient
    /// history below 3 completed executions even when deviations exist. For example, 2 completed
    /// and 4 deviations gives the deviations message, priority "high" and reasonCode
    /// INSUFFICIENT_HISTORY.
    /// </summary>
    List<Dictionary<string, object>> BuildAdminInsights(SqliteConnection connection)
    {
        var rows = Query(connection, """
                    SELECT COUNT(DISTINCT e.id) executions,COUNT(DISTINCT CASE WHEN e.status='completed' THEN e.id END) completed,
                           COALESCE(SUM(a.is_nonconformity),0) deviations,
                           MIN(e.started_at) period_start,MAX(COALESCE(e.completed_at,e.started_at)) period_end
                    FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id LEFT JOIN mc_answers a ON a.execution_id=e.id
                    WHERE e.tenant=@tenant AND c.module=@module
                    """, ("@tenant", Empresa), ("@module", Modulo));
        // An aggregate with no GROUP BY always returns one row; with no executions the counts are
        // 0 and deviations is 0 through COALESCE.
        var row = rows.First();
        // DISTINCT keeps the LEFT JOIN to answers from counting an execution once per answer row.
        var completed = Convert.ToInt32(row["completed"] ?? 0);
        // Deviations sum is_nonconformity over the answers of every execution of the module,
        // whether completed or not.
        var deviations = Convert.ToInt32(row["deviations"] ?? 0);
        return [new() {
            ["id"]="overview",
            ["title"] = completed == 0 ? "Ainda sem evidências" : $"{completed} execução(ões) concluída(s)",
            ["message"] = completed == 0 ? "Conclua uma execução para o Copiloto produzir insights." : deviations == 0 ? "Nenhum desvio foi registrado no período. Isto é um fato do período, não uma tendência." : $"Foram registrados {deviations} desvio(s). Verifique as respostas e evidências relacionadas.",
            ["reasonCode"] = completed < 3 ? "INSUFFICIENT_HISTORY" : deviations > 0 ? "DEVIATIONS_FOUND" : "NO_DEVIATIONS",
            ["periodStart"]=row["period_start"], ["periodEnd"]=row["period_end"], ["source"]="mc_executions, mc_answers", ["priority"]=deviations>0?"high":"info"
        }];
    }
    /// <summary>
    /// The greeting depends on how many other executions of this checklist the user has completed.
    /// Fewer than 3 gives the first-time text. Otherwise nonconformities in the user's three
    /// completed executions with the highest ids choose between the warning and the routine text.
    /// </summary>
    string BuildOperatorOpening(SqliteConnection c, Dictionary<string, object> checklist, string user, long currentExecutionId)
    {
        long id=Convert.ToInt64(checklist["id"]);
        // Excluding currentExecutionId keeps the execution being opened out of the history count.
        int previous=Convert.ToInt32(ExecuteScalar(c,"SELECT COUNT(*) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user AND status='completed' AND id<>@current",("@tenant",Empresa),("@id",id),("@user",user),("@current",currentExecutionId)));
        if (previous<3) return $"Olá, {user}. Vamos começar. Esta é uma das suas primeiras execuções deste checklist; responda cada item com atenção e envie evidências quando solicitado.";
        int lastDeviations=Convert.ToInt32(ExecuteScalar(c,"""
                    SELECT COUNT(*) FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id
                    WHERE e.tenant=@tenant AND e.checklist_id=@id AND e.executor=@user AND e.status='completed' AND a.is_nonconformity=1
                      AND e.id IN(SELECT id FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user AND status='completed' ORDER BY id DESC LIMIT 3)
                    """,("@tenant",Empresa),("@id",id),("@user",user)));
        if (lastDeviations>0) return $"Olá, {user}. Nas últimas 3 execuções deste checklist foram registrados {lastDeviations} desvio(s). Vale conferir os itens com atenção.";
        // For example, previous 5 with no nonconformities in the last three gives "Você concluiu 5
        // execução(ões)…".
        return $"Olá, {user}. Você concluiu {previous} execução(ões) deste checklist. Nas últimas 3 não houve desvio registrado. Vamos continuar.";
    }

    /// <summary>
    /// The two updates run in this order and cover slots of every tenant in the table. A future
    /// slot whose due time has already passed fails the first update's due_at &gt;= now test, and
    /// the second update marks it missed. With an empty due_at, datetime() yields NULL, so such a
    /// slot is never opened or marked missed here.
    /// </summary>
    static void RefreshScheduleStates(SqliteConnection connection)
    {
        Execute(connection,"UPDATE mc_schedule_slots SET status='available' WHERE status='future' AND datetime(available_from)<=datetime('now') AND datetime(due_at)>=datetime('now')");
        Execute(connection,"UPDATE mc_schedule_slots SET status='missed' WHERE status IN ('future','available') AND due_at<>'' AND datetime(due_at)<datetime('now')");
    }
    /// <summary>
    /// Does nothing unless the checklist exists for this tenant and its execution_mode is
    /// "scheduled". Days run from start_date (or today) to end_date (or start plus 90 days), capped
    /// at 366 days.
    /// </summary>
    void GenerateScheduleSlots(SqliteConnection connection, long checklistId)
    {
        var checklist=Query(connection,"SELECT * FROM mc_checklists WHERE id=@id AND tenant=@tenant",("@id",checklistId),("@tenant",Empresa)).FirstOrDefault();
        if (checklist is null || Convert.ToString(checklist["execution_mode"])!="scheduled") return;
        string type=Convert.ToString(checklist["schedule_type"])??"daily";
        var start=DateTime.TryParse(Convert.ToString(checklist["start_date"]),out var ds)?ds.Date:DateTime.Today;
        var end=DateTime.TryParse(Convert.ToString(checklist["end_date"]),out var de)?de.Date:start.AddDays(90);
        if (end>start.AddDays(366)) end=start.AddDays(366);
        // Clamping to at least 1 keeps the "custom" modulo from dividing by zero.
        int interval=Math.Max(1,Convert.ToInt32(checklist["recurrence_interval"]??1));
        // Weekday entries are DayOfWeek numbers as text (0 is Sunday), compared without trimming,
        // so "1, 3" only matches Monday.
        var allowed=(Convert.ToString(checklist["allowed_weekdays"])??"").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        for(var d=start;d<=end;d=d.AddDays(1))
        {
            int offset=(d-start).Days;
            // For example, "weekly" with allowed "1,3" picks Mondays and Wednesdays, and with no
            // weekdays it picks every 7th day from start. "monthly" matches the start's day of
            // month, so months without day 31 get no slot. Unknown types schedule every day.
            bool schedule=type switch {"once"=>offset==0,"business_days"=>d.DayOfWeek is not(DayOfWeek.Saturday or DayOfWeek.Sunday),"weekly"=>allowed.Count>0?allowed.Contains(((int)d.DayOfWeek).ToString()):offset%7==0,"monthly"=>d.Day==start.Day,"custom"=>offset%interval==0,_=>true};
            if (!schedule) continue;
            // The weekday filter applies to every type after the type rule, so a "once" checklist
            // whose start day is not allowed gets no slot.
            if (allowed.Count>0&&!allowed.Contains(((int)d.DayOfWeek).ToString())) continue;
            // Without a valid window the slot spans 00:00 to 23:59:59 of that day.
            var start_dt=d+(TimeSpan.TryParse(Convert.ToString(checklist["window_start"]),out var ws)?ws:TimeSpan.Zero);
            var due_dt=d+(TimeSpan.TryParse(Convert.ToString(checklist["window_end"]),out var we)?we:new TimeSpan(23,59,59));
            // The key repeats for the same checklist and start minute. INSERT OR IGNORE drops a
            // row only when it would break a uniqueness constraint.
            string key=$"schedule:{checklistId}:{start_dt:yyyyMMddHHmm}";
            // The initial status compares local DateTime.Now with the window, and grace_until is
            // set to the same value as due_at.
            Execute(connection,"""
                    INSERT OR IGNORE INTO mc_schedule_slots(tenant,checklist_id,slot_key,status,assigned_user,assigned_group,available_from,due_at,grace_until)
                    VALUES(@tenant,@id,@key,@status,@user,@group,@from,@due,@due)
                    """,("@tenant",Empresa),("@id",checklistId),("@key",key),
                ("@status",start_dt<=DateTime.Now&&due_dt>=DateTime.Now?"available":start_dt>DateTime.Now?"future":"missed"),("@user",checklist["assigned_users"]),
                ("@group",checklist["assigned_groups"]),("@from",start_dt.ToString("s")),("@due",due_dt.ToString("s")));
        }
    }

    /// <summary>
    /// A string that does not start with '{' is returned trimmed. A JSON object string yields its
    /// "message" value, or the trimmed text if there is none. For example, "
    /// {\"message\":\"Olá\"}" gives "Olá".
    /// </summary>
    static string ExtractAiMessage(object raw)
    {
        if (raw is null) return "Não foi possível obter a resposta.";
        if (raw is string text)
        {
            var trimmed = text.Trim();
            if (!trimmed.StartsWith('{')) return trimmed;
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                return doc.RootElement.TryGetProperty("message", out var message)
                    ? message.GetString() ?? ""
                    : trimmed;
            }
            catch (JsonException)
            {
                return trimmed;
            }
        }

        try
        {
            // Non-string values are serialized and re-parsed. If the root is not an object,
            // TryGetProperty throws, and the catch falls back to Convert.ToString.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(raw));
            return doc.RootElement.TryGetProperty("message", out var message)
                ? message.GetString() ?? ""
                : doc.RootElement.ToString();
        }
        catch
        {
            return Convert.ToString(raw) ?? "Não foi possível obter a resposta.";
        }
    }

    /// <summary>
    /// Converts &lt;br&gt; variants to newlines, removes script blocks together with their
    /// contents, strips remaining tags, decodes entities and drops markdown fences. For example,
    /// "&lt;p&gt;Oi&lt;br/&gt;tudo &amp;amp; bem&lt;/p&gt;" becomes "Oi\ntudo &amp; bem".
    /// </summary>
    static string NormalizeCopilotAnswer(string value)
    {
        var text = System.Text.RegularExpressions.Regex.Replace(value ?? "", @"<br\s*/?>", "\n",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Script removal must come before the generic tag strip; otherwise the tags would go but
        // the script body would stay as text.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<script\b[^<]*(?:(?!</script>)<[^<]*)*</script>", "",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
        // Decoding happens after tag removal, so encoded entities such as &lt;b&gt; end up as
        // literal text.
        text=System.Net.WebUtility.HtmlDecode(text).Replace("```markdown", "").Replace("```", "").Trim();
        // string.Normalize() applies Unicode form C, composing accented letters into single code
        // points.
        return text.Normalize();
    }

    bool FeatureEnabled(SqliteConnection c, string name)
    {
        var rows=Query(c,"SELECT enabled FROM mc_feature_flags WHERE tenant=@tenant AND module=@module AND flag_name=@name",("@tenant",Empresa),("@module",Modulo),("@name",name));
        // The flag is on by default: no row means enabled, and only an existing row with enabled
        // other than 1 turns it off.
        return rows.Count==0 || Convert.ToInt32(rows[0]["enabled"])==1;
    }

    bool FeatureEnabledExplicit(SqliteConnection c, string name)
    {
        var rows=Query(c,"SELECT enabled FROM mc_feature_flags WHERE tenant=@tenant AND module=@module AND flag_name=@name",("@tenant",Empresa),("@module",Modulo),("@name",name));
        // The flag is off by default: it is enabled only when a row exists with enabled = 1.
        return rows.Count>0 && Convert.ToInt32(rows[0]["enabled"])==1;
    }

    /// Garante que a tenant/admin "teste" tenha um aplicativo MyCheck no qual a
    /// Central de Inteligência possa ser instalada. Também cria um pacote mínimo de
    /// execuções para que os dashboards operacionais não fiquem vazios após a
    /// instalação. Não toca em outras tenants nem desativa funcionalidades do cliente.
    void EnsureOperationalDemoApplication()
    {
        if (!IsAdmin || !Empresa.Equals("teste",StringComparison.OrdinalIgnoreCase)) return;

        // The module is inserted only if no row matches tenant and module ignoring case and
        // surrounding spaces. The update then sets the type and fills the friendly name only when
        // it is blank, inside one transaction.
        using (var c=new SqliteConnection(fconexaoap()))
        {
            c.Open();
            using var tx=c.BeginTransaction();
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="INSERT INTO aplicativos(empresa,modulo,tipomodulo,amigavel,quandocriou) SELECT @empresa,@module,'MyCheckList','MyCheck — Demonstração Operacional',strftime('%Y-%m-%d %H:%M:%S','now','localtime') WHERE NOT EXISTS(SELECT 1 FROM aplicativos WHERE lower(trim(empresa))=lower(trim(@empresa)) AND lower(trim(modulo))=lower(trim(@module)))";
                cmd.Parameters.AddWithValue("@empresa",Empresa);
                cmd.Parameters.AddWithValue("@module","MyCheckDemoOperacional");
                cmd.ExecuteNonQuery();
            }
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                cmd.CommandText="UPDATE aplicativos SET tipomodulo='MyCheckList',amigavel=COALESCE(NULLIF(trim(amigavel),''),'MyCheck — Demonstração Operacional') WHERE lower(trim(empresa))=lower(trim(@empresa)) AND lower(trim(modulo))=lower(trim(@module))";
                cmd.Parameters.AddWithValue("@empresa",Empresa);
                cmd.Parameters.AddWithValue("@module","MyCheckDemoOperacional");
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        // The authorization lives in a separate database and is not part of the transaction above.
        // It is inserted only if absent, using the same case and space rules.
        using(var c=new SqliteConnection(fconexaoup()))
        {
            c.Open();
            using var cmd=c.CreateCommand();
            cmd.CommandText="INSERT INTO autorizados(usuario,projeto,empresa) SELECT @user,@module,@empresa WHERE NOT EXISTS(SELECT 1 FROM autorizados WHERE lower(trim(usuario))=lower(trim(@user)) AND lower(trim(projeto))=lower(trim(@module)) AND lower(trim(COALESCE(empresa,'')))=lower(trim(@empresa)))";
            cmd.Parameters.AddWithValue("@user",Usuario);
            cmd.Parameters.AddWithValue("@module","MyCheckDemoOperacional");
            cmd.Parameters.AddWithValue("@empresa",Empresa);
            cmd.ExecuteNonQuery();
        }
        using var connection=Open();
        MyCheckListAdvancedSchema.Ensure(connection);
        MyCheckListDemoSeeder.EnsureOperationalDemo(connection,Empresa,"MyCheckDemoOperacional",Usuario);
        // The overrides point the package install at the demo module instead of the current
        // Modulo.
        EnsureIntelligencePackage(Empresa,"MyCheckDemoOperacional");
    }

    static List<Dictionary<string,object>> CurrentChecklistRows(List<Dictionary<string,object>> versions,Func<Dictionary<string,object>,bool> allowed)
    {
        // Uma mesma cadeia pode ser reaberta várias vezes (v1 -> v2 -> v3...).
        // A identidade preferencial é logical_id; na falta dela, deriva o id
        // da cadeia pelo previous_id.
        var byId=versions.ToDictionary(x=>Convert.ToInt64(x["id"]));
        // Rows are filtered first, but the chain walk looks up ancestors among all versions, so an
        // excluded ancestor still decides the group. From each chain the highest version wins,
        // with ties broken by the higher id. For example, ids 1, 2 and 3 linked by previous_id,
        // with no logical_id, all group as "checklist-1" and id 3 is returned.
        return versions.Where(allowed).GroupBy(item=>
        {
            var cursor=item;
            // The visited set stops the walk when previous_id links form a cycle, and a missing
            // ancestor ends it at the last row found.
            var visited=new HashSet<long>();
            while(cursor.GetValueOrDefault("previous_id")!=null
                && long.TryParse(Convert.ToString(cursor["previous_id"]),out var previousId)
                && visited.Add(previousId)
                && byId.TryGetValue(previousId,out var previous))
                cursor=previous;
            var logicalId=Convert.ToString(cursor.GetValueOrDefault("logical_id"));
            return !string.IsNullOrWhiteSpace(logicalId)?logicalId:$"checklist-{cursor["id"]}";
        },StringComparer.OrdinalIgnoreCase).Select(chain=>chain.OrderByDescending(x=>Convert.ToInt32(x["version"])).ThenByDescending(x=>Convert.ToInt64(x["id"])).First()).ToList();
    }

    /// <summary>
    /// The update touches only the tenant-wide row (blank usuario) named bancomybi_checklist,
    /// matched ignoring case. When no row changes, one is inserted. The transaction commits both
    /// steps together.
    /// </summary>
    void EnsureChecklistDashboardConnection()
    {
        using var c=new SqliteConnection(fconexaocon());
        c.Open();
        using var tx=c.BeginTransaction();
        using(var cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            cmd.CommandText="UPDATE conexoes SET tipo='SQLite',servidor=@arquivo,datasource='',cstring=''\n" +
                "WHERE lower(trim(nome))='bancomybi_checklist' AND lower(trim(empresa))=lower(trim(@empresa)) AND trim(COALESCE(usuario,''))=''";
            cmd.Parameters.AddWithValue("@empresa",Empresa);
            cmd.Parameters.AddWithValue("@arquivo","../BIWebIAdb/MyCheckList.db");
            int changed=cmd.ExecuteNonQuery();
            if(changed==0)
            {
                using var ins=c.CreateCommand();
                ins.Transaction=tx;
                ins.CommandText="INSERT INTO conexoes(nome,empresa,usuario,tipo,servidor,datasource,cstring)\n" +
                    "VALUES('BancoMyBI_Checklist',@empresa,'','SQLite',@arquivo,'','')";
                ins.Parameters.AddWithValue("@empresa",Empresa);
                ins.Parameters.AddWithValue("@arquivo","../BIWebIAdb/MyCheckList.db");
                ins.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    // ==== Central de Inteligência R3.0 ==========================================

    [HttpPost("api/intelligence/prepare")]
    public IActionResult PrepareIntelligence(){ EnsureIntelligencePackage(); return Json(new RespostaRevisaoInteligencia<string>("MYCHECK_CENTRAL_REVIEW_20260908")); }

    /// <summary>
    /// Skips applications that are not MyCheckList. Template files are copied into
    /// root/tenant/intranet/module, and existing files are never overwritten, so edited copies
    /// survive. Both the target folder and every destination must resolve under their parent, or
    /// they are skipped.
    /// </summary>
    void EnsureIntelligencePackage(string tenantOverride=null, string moduleOverride=null)
    {
        string tenant=tenantOverride ?? Empresa;
        string module=moduleOverride ?? Modulo;
        if(!IsMyCheckListApplication(tenant,module)) return;
        var sourceRoot=Path.Combine(mpathr(),"Templates","MyCheckList","CentralInteligenciaR3");
        var root=Path.GetFullPath(mpathr());
        string target=Path.GetFullPath(Path.Combine(root,tenant,"intranet",module));
        if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(target);
        foreach(var source in Directory.Exists(sourceRoot)?Directory.EnumerateFiles(sourceRoot,"*",SearchOption.AllDirectories):Array.Empty<string>())
        {
            var relative=Path.GetRelativePath(sourceRoot,source);
            var dest=Path.GetFullPath(Path.Combine(target,relative));
            if(!dest.StartsWith(target,StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if(!System.IO.File.Exists(dest)) System.IO.File.Copy(source,dest);
        }
        // Single quotes are doubled for the SQL literals, so O'Brien becomes O''Brien.
        var scopedTenant=tenant.Replace("'","''");
        var scopedModule=module.Replace("'","''");
        var dashboardRoot=Path.Combine(target,"DashboardWeb");
        foreach(var path in Directory.Exists(dashboardRoot)?Directory.EnumerateFiles(dashboardRoot,"dashboard*.xml"):Array.Empty<string>())
        {
            var original=System.IO.File.ReadAllText(path);
            var doc=original;
            // The marker makes the scope rewrite happen once per file. For example, "SELECT * FROM
            // VW_MYCHECKLIST_EXEC" for tenant teste and module M gains "WHERE tenant = 'teste' AND
            // module = 'M'" plus the marker.
            if(!doc.Contains("/* MYCHECKLIST_TENANT_SCOPE */",StringComparison.Ordinal))
                doc=System.Text.RegularExpressions.Regex.Replace(doc,@"SELECT\s+\*\s+FROM\s+(VW_MYCHECKLIST_[A-Z_]+)",
                    $"SELECT * FROM $1 WHERE tenant = '{scopedTenant}' AND module = '{scopedModule}' /* MYCHECKLIST_TENANT_SCOPE */",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            doc=MyCheckDashboardReview.Upgrade(doc);
            // A file is written only when its content changed, after copying the original to a
            // backup named with a millisecond UTC stamp. The copy never overwrites an existing
            // backup.
            if(doc!=original){var bak=path+".before-central-review-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+".bak"; System.IO.File.Copy(path,bak,false); System.IO.File.WriteAllText(path,doc);}
        }
    }
}

/// <summary>
/// Response of PrepareIntelligence: the review of the Central de Inteligência package installed.
/// </summary>
public sealed class RespostaRevisaoInteligencia<T>
{
    /// <summary>
    /// Wraps the value so the JSON response is an object with a single review property.
    /// </summary>
    public RespostaRevisaoInteligencia(T review) { this.review = review; }
    public T review { get; }
}
