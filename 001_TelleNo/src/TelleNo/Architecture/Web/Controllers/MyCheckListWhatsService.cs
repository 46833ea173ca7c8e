/*
 * Runs a checklist conversation over WhatsApp against a SQLite file. Each call to Process takes
 * one inbound message, reads the user's conversation mode and any open execution, and returns the
 * reply text. A message can pick a checklist from the numbered menu, after access, slot,
 * daily-limit and optional start-location checks. It can also answer the next visible question,
 * attach photo or video evidence by provider media id, or ask about the nonconformities of the
 * last completed run. The per-user mode in mc_whatsapp_context (select, running, detail or
 * location:<id>) decides how a bare number is read. Question order and visibility are recomputed
 * from stored answers on every call by QuestionProgress, so no progress is held in memory between
 * messages.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Executes the MyCheckList questionnaire through the WhatsApp channel:
/// optional location pre-check, questions, media evidence and
/// automatic execution completion.
/// </summary>
internal static class MyCheckListWhatsService
{
    /// <summary>
    /// Inbound text starting with ImagePrefix or VideoPrefix carries a provider media id after the
    /// prefix, and LocationPrefix carries "lat,lon"; all prefix matching in this class is ordinal
    /// and case-sensitive.
    /// </summary>
    internal const string Prefix = "__mychecklist__:";
    internal const string ImagePrefix = "__mychecklist_image__:";
    internal const string VideoPrefix = "__mychecklist_video__:";
    internal const string LocationPrefix = "__mychecklist_location__:";

    /// <summary>
    /// Entry with no application name, groups or profiles, so the access filter sees empty group
    /// and profile lists and the menu title falls back to the module.
    /// </summary>
    internal static string Process(string databasePath, string tenant, string module, string user, string message)
        => Process(databasePath, tenant, module, user, message, "", Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// The order of checks below matters, because a bare number can be a menu choice, a detail
    /// request or an answer, depending on the stored mode and on whether an execution is open.
    /// </summary>
    internal static string Process(string databasePath, string tenant, string module, string user, string message,
        string applicationName, IEnumerable<string> groups, IEnumerable<string> profiles)
    {
        // A missing database file means nothing was published, so the reply is given before
        // SqliteConnection could create an empty file.
        if (!File.Exists(databasePath))
            return "Este projeto MyCheckList ainda não possui checklists publicados.";

        using var c = new SqliteConnection($"Data Source={databasePath}");
        c.Open();
        // Schema upgrades run on every message before any query, so older database files gain the
        // tables and columns read below; each step is a no-op once applied.
        EnsureCompatibility(c);
        EnsureColumn(c, "mc_answers", "ai_short_reason", "TEXT");
        Exec(c, "CREATE TABLE IF NOT EXISTS mc_whatsapp_context(tenant TEXT NOT NULL,module TEXT NOT NULL,executor TEXT NOT NULL,mode TEXT NOT NULL,PRIMARY KEY(tenant,module,executor))");
        // A null message becomes empty; raw is the trimmed text used for keyword and number
        // matching.
        var raw = (message ?? "").Trim();
        // A media id already stored for this user is answered first, so a repeated delivery never
        // becomes a second answer or a menu choice.
        var mediaDuplicate = RepeatedMediaResponse(c, tenant, module, user, raw);
        if (mediaDuplicate != null) return mediaDuplicate;
        // menu and voltar always reset to selection mode, even with an execution open; that
        // execution stays in_progress and can be resumed with continuar.
        if (raw.Equals("menu", StringComparison.OrdinalIgnoreCase) || raw.Equals("voltar", StringComparison.OrdinalIgnoreCase))
        {
            SetConversationMode(c, tenant, module, user, "select");
            return SelectionMenu(c, tenant, module, user, applicationName, groups, profiles);
        }
        var continueOpen = raw.Equals("continuar", StringComparison.OrdinalIgnoreCase);
        // Matches "novo" or "novo 2", case-insensitively; group 1 holds the optional checklist
        // number.
        var newMatch = Regex.Match(raw, @"^novo(?:\s+(\d+))?$", RegexOptions.IgnoreCase);
        // With no context row, Scalar turns the missing value into 0, so pendingSelection becomes
        // "0" and matches none of the modes.
        var pendingSelection = Convert.ToString(Scalar(c, "SELECT mode FROM mc_whatsapp_context WHERE tenant=@tenant AND module=@module AND executor=@user", ("@tenant", tenant), ("@module", module), ("@user", user)));
        // In select mode a bare integer is a menu choice, so it must not be consumed as an answer
        // to an open execution.
        var numberedSelection = pendingSelection == "select" && int.TryParse(raw, out _);
        var hasLocation = TryLocation(raw, out var currentLatitude, out var currentLongitude);
        // A start request (novo, a numbered choice in select mode, or a location message) skips
        // the lookup and falls into the start path. Otherwise the newest in_progress execution of
        // this user in this module is resumed.
        var open = newMatch.Success || numberedSelection || hasLocation ? null : Row(c,
            "SELECT e.id,e.checklist_id,ch.name,ch.ai_enabled FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE e.tenant=@tenant AND ch.module=@module AND e.executor=@user AND e.status='in_progress' ORDER BY e.id DESC LIMIT 1",
            ("@tenant", tenant), ("@module", module), ("@user", user));
        if (continueOpen && open == null)
            return "Não encontrei uma execução aberta. Digite menu para ver as opções.";
        if (continueOpen)
            SetConversationMode(c, tenant, module, user, "running");
        // True only when this call created the execution. That stops the selecting message from
        // being stored as the first answer and adds the opening greeting.
        var openForSelectedChecklist = false;
        Dictionary<string, object?> ch;
        if (open == null)
        {
            // askedDetail needs the literal "detalhe " prefix with its space; a bare number is
            // only a detail request outside select mode.
            var askedDetail = (message ?? "").TrimStart().StartsWith("detalhe ", StringComparison.OrdinalIgnoreCase);
            // In detail mode, fim leaves the nonconformity listing and shows the menu again.
            if (pendingSelection == "detail" && raw.Equals("fim", StringComparison.OrdinalIgnoreCase)) { SetConversationMode(c, tenant, module, user, "select"); return SelectionMenu(c, tenant, module, user, applicationName, groups, profiles); }
            // In select mode only an explicit "detalhe N" is looked up. Elsewhere a number first
            // tries the last completed run's item list, and the message falls through when
            // CompletedNonconformityDetail returns null.
            var detail = pendingSelection == "select" && !askedDetail ? null : CompletedNonconformityDetail(c, tenant, module, user, message);
            if (detail != null) return detail;
            // Published, access-filtered checklists collapse to one entry per logical_id, or per
            // name when logical_id is blank, keeping the first row of each group. SelectionMenu
            // builds its numbered list the same way, so the numbers it shows index this list and
            // both must stay in sync.
            var available = MyCheckListAccessService.Allowed(Rows(c, "SELECT ch.* FROM mc_checklists ch WHERE ch.tenant=@tenant AND ch.module=@module AND ch.status='published' ORDER BY ch.name,ch.version DESC", ("@tenant", tenant), ("@module", module)), true, user, groups, profiles).GroupBy(x => string.IsNullOrWhiteSpace(Convert.ToString(x.GetValueOrDefault("logical_id"))) ? Convert.ToString(x["name"])! : Convert.ToString(x["logical_id"])!).Select(g => g.First()).ToList();
            if (available.Count == 0)
                return "Este projeto ainda não possui checklist publicado. Digite voltar para retornar ao menu.";
            var selection = (message ?? "").Trim();
            // The number comes from "novo N" first, then from a bare integer, else 0: "novo 3"
            // gives 3 and "abc" gives 0.
            var number = newMatch.Success && newMatch.Groups[1].Success ? int.Parse(newMatch.Groups[1].Value) : int.TryParse(selection, out var n) ? n : 0;
            // location:<id> mode means a checklist was chosen but is waiting for the user's
            // coordinates before it can start.
            var pendingLocation = Regex.Match(pendingSelection ?? "", "^location:(\\d+)$");
            if (pendingLocation.Success)
            {
                // The parked id is looked up in the current available list, so a checklist that is
                // no longer published or accessible is refused and the mode is reset.
                var pending = available.FirstOrDefault(x => Convert.ToInt64(x["id"]) == long.Parse(pendingLocation.Groups[1].Value));
                if (pending == null) { SetConversationMode(c, tenant, module, user, "select"); return "Este checklist não está mais disponível para seu usuário. Digite menu para atualizar a lista."; }
                if (!hasLocation) return "📍 Para iniciar, use o botão de anexar do WhatsApp e envie sua localização atual.";
                ch = pending;
            }
            else
            {
                // With several checklists and no number the menu is shown; with exactly one,
                // non-numeric text starts it.
                if (available.Count > 1 && number == 0 && !int.TryParse(selection, out number)) { SetConversationMode(c, tenant, module, user, "select"); return SelectionMenu(c, tenant, module, user, applicationName, groups, profiles); }
                // With 3 checklists, "2" selects available[1], while "0" or "5" is rejected. With
                // one checklist, 0 or text starts it and any number other than 1 is rejected.
                if ((available.Count > 1 || number != 0) && (number < 1 || number > available.Count))
                    return $"Selecione um checklist de 1 até {available.Count}. Digite menu para ver a lista novamente.";
                ch = available[number == 0 ? 0 : number - 1];
            }
            // Availability returns a refusal reason or null, and it runs before any row is
            // written.
            var availability = Availability(c, ch, user);
            if (availability != null)
                return $"⛔ {availability}\n\nDigite menu para ver as opções.";
            // Stored as the execution location when the checklist does not require coordinates.
            var location = "WhatsApp/Assistente";
            if (Convert.ToInt32(ch.GetValueOrDefault("require_start_location") ?? 0) == 1)
            {
                // Without coordinates the checklist id is parked in the mode, so the next location
                // message resumes this start through the pendingLocation branch.
                if (!hasLocation) { SetConversationMode(c, tenant, module, user, "location:" + ch["id"]); return "📍 Este checklist exige validação do local ao iniciar. Use o botão de anexar do WhatsApp e envie sua localização atual."; }
                if (!double.TryParse(Convert.ToString(ch.GetValueOrDefault("location_latitude"), CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var targetLat) ||
                    !double.TryParse(Convert.ToString(ch.GetValueOrDefault("location_longitude"), CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var targetLon))
                    return "⛔ A localização de referência deste checklist ainda não foi configurada.";
                // A missing or non-positive radius falls back to 500 m. For example, a user 620 m
                // from the target with that default is refused, with both values rounded in the
                // message.
                var radius = Convert.ToDouble(ch.GetValueOrDefault("location_radius_meters") ?? 500, CultureInfo.InvariantCulture);
                if (radius <= 0) radius = 500;
                var distance = DistanceMeters(targetLat, targetLon, currentLatitude, currentLongitude);
                if (distance > radius)
                    return $"⛔ Você está a {Math.Round(distance)} m do local configurado. A distância máxima permitida é {Math.Round(radius)} m.";
                // Validated coordinates replace the default and are saved on the execution as
                // "lat,lon" with invariant formatting.
                location = currentLatitude.ToString(CultureInfo.InvariantCulture) + "," + currentLongitude.ToString(CultureInfo.InvariantCulture);
            }
            SetConversationMode(c, tenant, module, user, "running");
            // current_question and row_version both start at 0 and advance with each stored
            // answer.
            var exec = Insert(c, "INSERT INTO mc_executions(tenant,checklist_id,executor,status,started_at,last_activity_at,current_question,origin_channel,row_version,location) VALUES(@tenant,@checklist,@user,'in_progress',CURRENT_TIMESTAMP,CURRENT_TIMESTAMP,0,'whatsapp',0,@location)",
                ("@tenant", tenant), ("@checklist", ch["id"]), ("@user", user), ("@location", location));
            // If a schedule slot is open for this user, it is bound to the new execution and
            // marked in_progress; completion later finds it through execution_id.
            var slot = AvailableSlot(c, ch, user);
            if (slot != null)
                Exec(c, "UPDATE mc_schedule_slots SET status='in_progress',execution_id=@execution,started_at=CURRENT_TIMESTAMP WHERE id=@id", ("@execution", exec), ("@id", slot["id"]));
            // open is rebuilt with the same keys as the lookup row, so the code below serves both
            // new and resumed executions.
            open = new Dictionary<string, object?> { ["id"] = exec, ["checklist_id"] = ch["id"], ["name"] = ch["name"], ["ai_enabled"] = ch["ai_enabled"] };
            openForSelectedChecklist = true;
        }
        else
        {
            // A resumed execution loads the exact checklist row it was started with, by the id
            // stored on the execution.
            ch = Row(c, "SELECT * FROM mc_checklists WHERE id=@id", ("@id", open["checklist_id"]))!;
        }
        var exId = Convert.ToInt64(open["id"]);
        var checklistId = Convert.ToInt64(open["checklist_id"]);
        // Progress comes from stored answers rather than from current_question on the execution.
        var progress = QuestionProgress(c, exId, checklistId);
        var answered = progress.answered;
        var q = progress.pending;
        var total = progress.total;
        var answer = (message ?? "").Trim();
        // Text counts as an answer only on a resumed execution with a pending question. The words
        // iniciar, menu and continuar are never stored and just re-show the current question.
        if (!openForSelectedChecklist && q != null && !string.IsNullOrWhiteSpace(answer) && !answer.Equals("iniciar", StringComparison.OrdinalIgnoreCase) && !answer.Equals("menu", StringComparison.OrdinalIgnoreCase) && !answer.Equals("continuar", StringComparison.OrdinalIgnoreCase))
        {
            // ValidateAnswer returns an error text or null; normalized is the value to store, and
            // media is the provider id for media questions.
            var value = ValidateAnswer(q, answer, out var normalized, out var media);
            if (value != null) return ErrorQuestion(ch, q, answered, total, value);
            var nonConformity = IsNonconformity(normalized, Convert.ToString(q["expected_value"]), Convert.ToString(q["rule_operator"]));
            // The copilot note is fixed text from the deterministic rule, added only when the
            // question itself has ai_enabled set.
            var suggestion = Convert.ToInt32(q["ai_enabled"]) == 1 ? (nonConformity ? "Possível desvio identificado pela regra configurada. Confirme a condição observada." : "Resposta registrada; nenhum desvio determinístico identificado.") : "";
            if (media != null)
            {
                // Evidence, answer and execution advance are written in one transaction, so a
                // failure leaves no evidence row without its answer.
                try
                {
                    using var tx = c.BeginTransaction();
                    // The duplicate check repeats inside the transaction, so a media id stored
                    // after the early check is reported instead of inserted twice.
                    var alreadyInserted = Convert.ToInt32(Scalar(c, tx,
                        "SELECT COUNT(*) FROM mc_evidence WHERE tenant=@tenant AND execution_id=@execution AND question_id=@question AND source='whatsapp' AND file_path=@path",
                        ("@tenant", tenant), ("@execution", exId), ("@question", q["id"]), ("@path", media))) > 0;
                    if (alreadyInserted)
                    {
                        tx.Rollback();
                        // Reuses the repeated-media reply so the user sees the current pending
                        // question or the completion notice.
                        return RepeatedMediaResponse(c, tenant, module, user, answer) ?? "Esta mídia já foi recebida. Digite continuar para prosseguir.";
                    }
                    var mediaKind = answer.StartsWith(VideoPrefix, StringComparison.Ordinal) ? "video" : "image";
                    // The provider id is kept in file_path and metadata_json; mime_type is only
                    // the kind with a wildcard, and file_size is 0.
                    var evidenceId = Insert(c, tx, "INSERT INTO mc_evidence(tenant,execution_id,question_id,media_type,file_name,file_path,mime_type,file_size,source,metadata_json,created_at) VALUES(@tenant,@execution,@question,@media,@file,@path,@mime,0,'whatsapp',@metadata,CURRENT_TIMESTAMP)",
                        ("@tenant", tenant), ("@execution", exId), ("@question", q["id"]), ("@media", mediaKind), ("@file", "whatsapp-" + mediaKind), ("@path", media), ("@mime", mediaKind + "/*"), ("@metadata", JsonSerializer.Serialize(new Dictionary<string, string> { ["source"] = "WhatsApp", ["providerMediaId"] = media })));
                    Exec(c, tx, "INSERT INTO mc_answers(execution_id,question_id,value,notes,is_nonconformity,ai_suggestion,evidence_id,answered_at) VALUES(@execution,@question,@value,'Assistente/WhatsApp',@nc,@ai,@evidence,CURRENT_TIMESTAMP)",
                        ("@execution", exId), ("@question", q["id"]), ("@value", normalized), ("@nc", nonConformity ? 1 : 0), ("@ai", suggestion), ("@evidence", evidenceId));
                    // The execution must still be in_progress and exactly one row must change.
                    // Otherwise the exception leaves the transaction uncommitted, and disposal
                    // rolls it back.
                    if (Exec(c, tx, "UPDATE mc_executions SET last_activity_at=CURRENT_TIMESTAMP,current_question=@position,row_version=row_version+1 WHERE id=@id AND status='in_progress'", ("@position", answered + 1), ("@id", exId)) != 1)
                        throw new InvalidOperationException("A execução não está mais disponível para avanço.");
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure is logged to stderr and the same question is shown again with a
                    // retry message.
                    Console.Error.WriteLine($"MyCheckList Whats media persistence failed; execution={exId}; question={q["id"]}; {ex.GetType().Name}: {ex.Message}");
                    return ErrorQuestion(ch, q, answered, total, "Não foi possível salvar a mídia agora. Tente enviar novamente.");
                }
            }
            else
            {
                // Text answers are written without a transaction and with evidence_id 0; the
                // execution update here has no row-count check.
                Exec(c, "INSERT INTO mc_answers(execution_id,question_id,value,notes,is_nonconformity,ai_suggestion,evidence_id,answered_at) VALUES(@execution,@question,@value,'Assistente/WhatsApp',@nc,@ai,0,CURRENT_TIMESTAMP)", ("@execution", exId), ("@question", q["id"]), ("@value", normalized), ("@nc", nonConformity ? 1 : 0), ("@ai", suggestion));
                Exec(c, "UPDATE mc_executions SET last_activity_at=CURRENT_TIMESTAMP,current_question=@position,row_version=row_version+1 WHERE id=@id AND status='in_progress'", ("@position", answered + 1), ("@id", exId));
            }
            // Recomputed because the stored answer can reveal or hide conditional questions, which
            // changes both the pending question and the total.
            progress = QuestionProgress(c, exId, checklistId);
            answered = progress.answered;
            q = progress.pending;
            total = progress.total;
            // When a copilot note exists and questions remain, the note is prefixed to the next
            // question. Otherwise the flow continues to completion or to the plain next question.
            if (!string.IsNullOrWhiteSpace(suggestion) && q != null) return "🤖 Copiloto: " + suggestion + "\n\n" + Question(ch, q, answered, total);
        }
        if (q == null)
        {
            // Completion switches to detail mode, so later bare numbers select items from the
            // nonconformity list shown below.
            SetConversationMode(c, tenant, module, user, "detail");
            var answeredCount = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_answers WHERE execution_id=@id", ("@id", exId)));
            var ncCount = Convert.ToInt32(Scalar(c, "SELECT COUNT(*) FROM mc_answers WHERE execution_id=@id AND is_nonconformity=1", ("@id", exId)));
            // The score is the share of conforming answers: 10 answer rows with 3 nonconformities
            // give 100*7/10 = 70.0, and no answers give 0. Both counts cover every answer row of
            // the execution.
            var score = answeredCount == 0 ? 0 : Math.Round(100.0 * (answeredCount - ncCount) / answeredCount, 1);
            Exec(c, "UPDATE mc_executions SET status='completed',completed_at=CURRENT_TIMESTAMP,last_activity_at=CURRENT_TIMESTAMP,current_question=@position,score=@score,row_version=row_version+1 WHERE id=@id", ("@position", answeredCount), ("@score", score), ("@id", exId));
            // A slot bound to this execution ends as completed_late when now is after due_at,
            // otherwise as completed.
            Exec(c, "UPDATE mc_schedule_slots SET status=CASE WHEN datetime('now')>datetime(due_at) THEN 'completed_late' ELSE 'completed' END,completed_at=CURRENT_TIMESTAMP WHERE execution_id=@id", ("@id", exId));
            // Any exception from the workflow step is discarded, so the user still receives the
            // completion summary.
            try { MyCheckListWorkflowEngine.EnsureSchema(c); MyCheckListWorkflowEngine.AdvanceByChecklistExecution(c, tenant, exId, user); } catch { }
            var report = Convert.ToInt32(ch["ai_enabled"]) == 1 ? $"\n🤖 Copiloto: checklist concluído. Identifiquei {ncCount} ponto(s) de atenção baseado(s) nas regras publicadas." : "";
            var issues = Rows(c, "SELECT q.label,a.value,a.notes FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id WHERE a.execution_id=@id AND a.is_nonconformity=1 ORDER BY q.sort_order,q.id", ("@id", exId));
            // Issues are numbered in sort_order, id order, the same order
            // CompletedNonconformityDetail uses, so "2" typed later means the second listed item.
            var lines = issues.Count == 0 ? "" : "\n\nItens que precisam de atenção:\n" + string.Join("\n", issues.Select((x, i) => $"{i + 1}. {x["label"]}"));
            var guide = issues.Count == 0 ? "" : $"\nDigite 1 até {issues.Count} para consultar cada item, ou fim para encerrar.";
            var reportInfo = Convert.ToInt32(ch.GetValueOrDefault("report_enabled") ?? 0) == 1 ? "\nO relatório completo pode ser gerado no MyCheckList." : "";
            return $"✅ Checklist {ch["name"]} concluído!\nScore: {score}%\nConformes: {Math.Max(0,answeredCount-ncCount)}\nNão conformidades: {ncCount}{lines}{report}{guide}{reportInfo}\n\nDigite voltar para retornar ao menu.";
        }
        var text = Question(ch, q, answered, total);
        // Only an execution started by this call gets the greeting from Opening before the first
        // question.
        return openForSelectedChecklist ? Opening(c, ch, user) + "\n\n" + text : text;
    }

    /// <summary>
    /// Checks raw against the question type and, on success, rewrites value into its stored form: a
    /// media placeholder, Sim or Não, or option texts joined by '|'.
    /// </summary>
    static string? ValidateAnswer(Dictionary<string,object?> q, string raw, out string value, out string? media)
    {
        value = raw.Trim(); media = null;
        var type = (Convert.ToString(q["type"]) ?? "short_text").ToLowerInvariant();
        var required = Convert.ToInt32(q["required"]) == 1;
        if (required && string.IsNullOrWhiteSpace(value)) return "Esta pergunta é obrigatória.";
        var hasImage = value.StartsWith(ImagePrefix, StringComparison.Ordinal);
        var hasVideo = value.StartsWith(VideoPrefix, StringComparison.Ordinal);
        // Media types accept only their matching prefix; the id after the prefix becomes media,
        // and the stored value is a placeholder.
        if (type == "photo") { if (!hasImage) return "📷 Esta pergunta exige uma foto. Tire uma foto e envie a imagem para continuar."; media = value.Substring(ImagePrefix.Length); value = "[imagem]"; return null; }
        if (type == "video") { if (!hasVideo) return "🎥 Esta pergunta exige um vídeo. Envie o vídeo para continuar."; media = value.Substring(VideoPrefix.Length); value = "[vídeo]"; return null; }
        if (type == "photo_video") { if (!hasImage && !hasVideo) return "📷🎥 Envie uma foto ou um vídeo para continuar."; media = hasImage ? value.Substring(ImagePrefix.Length) : value.Substring(VideoPrefix.Length); value = hasImage ? "[imagem]" : "[vídeo]"; return null; }
        // Media sent to a non-media question is refused before any type parsing.
        if (hasImage || hasVideo) return "Esta pergunta não espera esse tipo de mídia. Envie a resposta no formato solicitado.";
        if (type == "yesno")
        {
            // Accents are stripped and case is folded, so "Não", "NAO" and "nao" all map to Não; 0
            // and 2 also mean Não.
            var n = Normalize(value);
            if (n is "sim" or "s" or "yes" or "y" or "1") value = "Sim";
            else if (n is "nao" or "n" or "no" or "2" or "0") value = "Não";
            else return "Resposta inválida. Digite 1 para Sim ou 2 para Não.";
            return null;
        }
        // Numbers use pt-BR rules, so "3,5" is three and a half; the parsed value is discarded and
        // the text is stored as typed.
        if (type == "number" && !decimal.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out _)) return "Informe um número válido.";
        if (type == "date" && !DateTime.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out _)) return "Informe uma data válida (dd/mm/aaaa).";
        // time and datetime parse with the current culture, unlike number and date, which use
        // pt-BR.
        if (type == "time" && !TimeSpan.TryParse(value, out _)) return "Informe uma hora válida (HH:mm).";
        if (type == "datetime" && !DateTime.TryParse(value, out _)) return "Informe data e hora válidas.";
        if (type is "single_choice" or "multi_choice")
        {
            var options = Options(q);
            // multi_choice splits on commas, trims the pieces and drops empty ones: "1, 3,3" gives
            // the indexes 0, 2, 2.
            var selected = type == "single_choice" ? new[] { value } : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (type == "single_choice" && selected.Length != 1) return "Escolha somente uma opção.";
            var indexes = new List<int>();
            foreach (var s in selected)
            {
                if (!int.TryParse(s, out var number) || number < 1 || number > options.Count)
                    return "Opção inválida. Use apenas os números exibidos.";
                indexes.Add(number - 1);
            }
            if (type == "single_choice" && raw.Contains(',')) return "Escolha somente uma opção.";
            // Duplicates are removed before the options are joined: options [A,B,C] with "1,3,3"
            // store "A|C". QuestionProgress's contains operator splits on the same '|'.
            value = string.Join('|', indexes.Distinct().Select(i => options[i]));
        }
        return null;
    }

    static string Question(Dictionary<string,object?> checklist, Dictionary<string,object?> q, int answered, int total)
    {
        var name = Convert.ToString(checklist["name"]);
        var label = Convert.ToString(q["label"]);
        var required = Convert.ToInt32(q["required"]) == 1 ? " _(obrigatória)_" : "";
        // The position shown is answered+1 out of the visible total, so 2 answered of 5 shows
        // "Pergunta 3 de 5". Asterisks and underscores are WhatsApp bold and italic markers.
        return $"☑️ *{name}*\n*Pergunta {answered + 1} de {total}*{required}:\n{label}{Hint(q)}\n\n_Digite menu para escolher outro checklist._";
    }

    static string ErrorQuestion(Dictionary<string,object?> c, Dictionary<string,object?> q, int a, int total, string error)
        => "❌ " + error + "\n\n" + Question(c,q,a,total);

    /// <summary>
    /// Appends an answer-format hint for the question type; types without an entry get no hint.
    /// </summary>
    static string Hint(Dictionary<string,object?> q)
    {
        var type=Convert.ToString(q["type"]);
        if(type=="yesno") return "\n1. Sim\n2. Não";
        if(type is "single_choice" or "multi_choice") { var options=Options(q); var list=string.Join("\n",options.Select((x,i)=>$"{i+1}. {x}")); return "\n"+list+(type=="multi_choice"?"\nResponda com números separados por vírgula. Ex.: 1,3":""); }
        return type switch { "number"=>"\nResponda com um número.", "date"=>"\nResponda com uma data (dd/mm/aaaa).", "time"=>"\nResponda com uma hora (HH:mm).", "photo"=>"\n📷 Envie uma imagem para continuar.", "photo_video"=>"\n📷🎥 Envie uma foto ou um vídeo para continuar.", "video"=>"\n🎥 Envie um vídeo para continuar.", "audio"=>"\n🎤 Envie um áudio; ele será transcrito para texto.", _=>"" };
    }

    static List<string> Options(Dictionary<string,object?> q)
    {
        // Options are a JSON string array in options_json. Malformed or missing JSON yields an
        // empty list, which makes every numbered choice invalid.
        try { return JsonSerializer.Deserialize<List<string>>(Convert.ToString(q["options_json"]) ?? "[]") ?? new List<string>(); } catch { return new List<string>(); }
    }

    /// <summary>
    /// Returns the first refusal reason or null. It checks an open execution without parallel
    /// permission, then a missing slot for scheduled or demand checklists, then the daily limit.
    /// </summary>
    static string? Availability(SqliteConnection c, Dictionary<string,object?> ch, string user)
    {
        var allowParallel = Convert.ToInt32(ch.GetValueOrDefault("allow_parallel_executions") ?? 0) == 1;
        var id = ch["id"];
        var running = Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM mc_executions WHERE checklist_id=@id AND executor=@user AND status='in_progress'",("@id",id),("@user",user)));
        if(running>0)
        {
            if(!allowParallel) return "Você já possui uma execução aberta deste checklist. Digite menu e escolha Continuar.";
        }
        var mode=Convert.ToString(ch["execution_mode"]);
        if ((mode=="scheduled" || mode=="demand") && AvailableSlot(c,ch,user)==null)
            return "Não há ocorrência liberada para você neste momento.";
        var max=Convert.ToInt32(ch["max_per_user_day"]??0);
        // The daily count includes executions of any status whose started_at date equals today's
        // local date; a max of 0 or null disables the limit.
        if(max>0 && Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM mc_executions WHERE checklist_id=@id AND executor=@user AND date(started_at)=date('now','localtime')",("@id",id),("@user",user)))>=max) return $"Limite de {max} execução(ões) por usuário/dia atingido.";
        return null;
    }

    /// <summary>
    /// Finds the earliest-due slot open now, with available_from ≤ now ≤ grace_until, whose
    /// assigned_user is blank or lists the user. The list is compared with spaces removed and
    /// lower-cased: "op1, Op2" becomes ",op1,op2," and user "op2" matches ",op2,".
    /// </summary>
    static Dictionary<string,object?>? AvailableSlot(SqliteConnection c, Dictionary<string,object?> ch, string user)
        => Row(c,"SELECT * FROM mc_schedule_slots WHERE tenant=@tenant AND checklist_id=@id AND status IN('available','future') AND datetime(available_from)<=datetime('now') AND datetime(grace_until)>=datetime('now') AND (trim(COALESCE(assigned_user,''))='' OR instr(','||lower(replace(assigned_user,' ',''))||',',','||lower(@user)||',')>0) ORDER BY due_at LIMIT 1",("@tenant",ch["tenant"]),("@id",ch["id"]),("@user",user));

    /// <summary>
    /// Picks one of three greetings: no completed runs yet, nonconformities among recent runs, or
    /// the number of completed runs.
    /// </summary>
    static string Opening(SqliteConnection c, Dictionary<string,object?> ch, string user)
    {
        var completed=Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user AND status='completed'",("@tenant",ch["tenant"]),("@id",ch["id"]),("@user",user)));
        var person=string.IsNullOrWhiteSpace(user)?"Olá":$"Olá, {user}";
        if(completed==0) return $"☑️ {ch["name"]}\n\n{person}. Vamos começar. Esta é uma das suas primeiras execuções deste checklist. Responda cada item com atenção e envie evidências quando solicitado.";
        // The subquery takes the user's three newest executions of this checklist by id, whatever
        // their status; only the completed ones among them add their nonconformity answers.
        var recentNc=Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM mc_answers a JOIN mc_executions e ON e.id=a.execution_id WHERE e.tenant=@tenant AND e.checklist_id=@id AND e.executor=@user AND e.status='completed' AND a.is_nonconformity=1 AND e.id IN(SELECT id FROM mc_executions WHERE tenant=@tenant AND checklist_id=@id AND executor=@user ORDER BY id DESC LIMIT 3)",("@tenant",ch["tenant"]),("@id",ch["id"]),("@user",user)));
        if(recentNc>0) return $"☑️ {ch["name"]}\n\n{person}. Nas suas últimas execuções, houve {recentNc} desvio(s) registrado(s). Vale conferir os itens com atenção.";
        return $"☑️ {ch["name"]}\n\n{person}. Você já concluiu {completed} execução(ões) deste checklist. Vamos continuar.";
    }

    /// <summary>
    /// Builds the numbered start list with the same query and grouping as Process, so menu numbers
    /// and selection indexes agree.
    /// </summary>
    static string SelectionMenu(SqliteConnection c, string tenant, string module, string user, string? applicationName, IEnumerable<string> groups, IEnumerable<string> profiles)
    {
        var logical = MyCheckListAccessService.Allowed(Rows(c, "SELECT ch.* FROM mc_checklists ch WHERE ch.tenant=@tenant AND ch.module=@module AND ch.status='published' ORDER BY ch.name,ch.version DESC", ("@tenant", tenant), ("@module", module)), true, user, groups, profiles)
            .GroupBy(x => string.IsNullOrWhiteSpace(Convert.ToString(x.GetValueOrDefault("logical_id"))) ? Convert.ToString(x["name"])! : Convert.ToString(x["logical_id"])!)
            .Select(x => x.First()).ToList();
        // Only the newest open execution is offered for continuar, matching the execution that
        // Process resumes.
        var open = Rows(c, "SELECT e.id,ch.name,ch.version FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE e.tenant=@tenant AND ch.module=@module AND e.executor=@user AND e.status='in_progress' ORDER BY e.id DESC", ("@tenant", tenant), ("@module", module), ("@user", user));
        var app = string.IsNullOrWhiteSpace(applicationName) ? module : applicationName;
        var lines = new List<string>
        {
            "✅ *Aplicativo: " + app + "*"
        };
        if (open.Count > 0)
        {
            lines.Add("\n*Execuções abertas:*");
            var first = open[0];
            lines.Add($"• Digite *continuar* — {first["name"]} (V{first["version"]})");
        }
        if (logical.Count > 0)
        {
            lines.Add("\n*Iniciar checklist:*");
            lines.AddRange(logical.Select((x, i) => $"• Digite *{i + 1}* — {x["name"]} (V{x["version"]})"));
        }
        if (open.Count == 0 && logical.Count == 0)
            lines.Add("\nNenhum checklist está disponível para o seu usuário.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns answered and total counted over visible questions only, plus the first unanswered
    /// visible question in sort_order, id order, or null when every visible question is answered.
    /// </summary>
    static (int answered, int total, Dictionary<string,object?>? pending) QuestionProgress(SqliteConnection c, long executionId, long checklistId)
    {
        var questions = Rows(c, "SELECT * FROM mc_questions WHERE checklist_id=@id ORDER BY sort_order,id", ("@id", checklistId));
        // Answers are grouped per question, keeping the last by id, so a re-answered question is
        // judged by its latest value.
        var answers = Rows(c, "SELECT a.* FROM mc_answers a WHERE a.execution_id=@id ORDER BY a.id", ("@id", executionId))
            .GroupBy(x => Convert.ToInt64(x["question_id"])).ToDictionary(x => x.Key, x => x.Last());
        // A conditional question is visible only if the question whose field_key matches
        // condition_field_key, case-insensitively, has an answer meeting the condition. A missing
        // or unanswered trigger hides it. For example, Q2 shown when q1 equals Sim drops out of
        // the total once q1 is answered Não.
        var visible = questions.Where(q =>
        {
            var field = Convert.ToString(q.GetValueOrDefault("condition_field_key"));
            if (string.IsNullOrWhiteSpace(field)) return true;
            var trigger = questions.FirstOrDefault(x => string.Equals(Convert.ToString(x.GetValueOrDefault("field_key")), field, StringComparison.OrdinalIgnoreCase));
            if (trigger == null || !answers.TryGetValue(Convert.ToInt64(trigger["id"]), out var observed)) return false;
            var actual = Convert.ToString(observed.GetValueOrDefault("value")) ?? "";
            var expected = Convert.ToString(q.GetValueOrDefault("condition_value")) ?? "";
            var op = Convert.ToString(q.GetValueOrDefault("condition_operator")) ?? "equals";
            // Blank or unknown operators act as equals; all comparisons ignore case, and contains
            // tests one '|'-separated item, matching multi_choice storage.
            return op switch
            {
                "not_equals" => !actual.Equals(expected, StringComparison.OrdinalIgnoreCase),
                "contains" => actual.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(expected, StringComparer.OrdinalIgnoreCase),
                "answered" => !string.IsNullOrWhiteSpace(actual),
                _ => actual.Equals(expected, StringComparison.OrdinalIgnoreCase)
            };
        }).ToList();
        return (visible.Count(x=>answers.ContainsKey(Convert.ToInt64(x["id"]))), visible.Count, visible.FirstOrDefault(x=>!answers.ContainsKey(Convert.ToInt64(x["id"]))));
    }

    /// <summary>
    /// Looks up the newest WhatsApp evidence of this user and module with the same media id;
    /// returns null when the message is not media or the id is new.
    /// </summary>
    static string? RepeatedMediaResponse(SqliteConnection c, string tenant, string module, string user, string raw)
    {
        var mediaId = raw.StartsWith(ImagePrefix, StringComparison.Ordinal) ? raw.Substring(ImagePrefix.Length) : raw.StartsWith(VideoPrefix, StringComparison.Ordinal) ? raw.Substring(VideoPrefix.Length) : "";
        if (string.IsNullOrWhiteSpace(mediaId)) return null;
        var evidence = Row(c, "SELECT e.id execution_id,e.checklist_id,e.status execution_status,ch.* FROM mc_evidence v JOIN mc_executions e ON e.id=v.execution_id JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE v.tenant=@tenant AND ch.module=@module AND e.executor=@user AND v.source='whatsapp' AND v.file_path=@path ORDER BY v.id DESC LIMIT 1", ("@tenant", tenant), ("@module", module), ("@user", user), ("@path", mediaId));
        if (evidence == null) return null;
        if (Convert.ToString(evidence["execution_status"]) == "completed")
            return $"✅ A mídia já foi recebida e o checklist {evidence["name"]} já foi concluído.";
        var progress = QuestionProgress(c, Convert.ToInt64(evidence["execution_id"]), Convert.ToInt64(evidence["checklist_id"]));
        // For an open execution the pending question is shown again; the joined row includes ch.*,
        // so Question finds the checklist name in it.
        return progress.pending != null ? Question(evidence, progress.pending, progress.answered, progress.total) : "✅ A mídia já foi recebida. A conclusão está sendo processada.";
    }

    /// <summary>
    /// Upsert keyed on tenant, module and executor, so each user holds exactly one mode per module.
    /// </summary>
    static void SetConversationMode(SqliteConnection c, string tenant, string module, string user, string mode)
        => Exec(c,"INSERT INTO mc_whatsapp_context(tenant,module,executor,mode) VALUES(@tenant,@module,@user,@mode) ON CONFLICT(tenant,module,executor) DO UPDATE SET mode=excluded.mode",("@tenant",tenant),("@module",module),("@user",user),("@mode",mode));

    /// <summary>
    /// Resolves "N" or "detalhe N" against this user's most recent execution completed within the
    /// last 30 minutes; any other text returns null.
    /// </summary>
    static string? CompletedNonconformityDetail(SqliteConnection c, string tenant, string module, string user, string message)
    {
        var text=(message??"").Trim();
        var match=Regex.Match(text,@"^(?:detalhe\s+)?(\d+)$",RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var execution=Row(c,"SELECT e.id,ch.name FROM mc_executions e JOIN mc_checklists ch ON ch.id=e.checklist_id WHERE e.tenant=@tenant AND ch.module=@module AND e.executor=@user AND e.status='completed' AND datetime(e.completed_at)>=datetime('now','-30 minutes') ORDER BY e.completed_at DESC,e.id DESC LIMIT 1",("@tenant",tenant),("@module",module),("@user",user));
        if (execution==null)
        {
            // Without such an execution, a bare number returns null so Process can read it as a
            // menu choice; an explicit detalhe gets an answer.
            if(!text.StartsWith("detalhe ",StringComparison.OrdinalIgnoreCase)) return null;
            return "Não encontrei uma execução concluída para detalhar.";
        }
        var issues=Rows(c,"SELECT q.label,a.value,a.notes,a.ai_short_reason,a.evidence_id FROM mc_answers a JOIN mc_questions q ON q.id=a.question_id WHERE a.execution_id=@id AND a.is_nonconformity=1 ORDER BY q.sort_order,q.id",("@id",execution["id"]));
        // The number in the message is 1-based: "detalhe 2" reads issues[1].
        var index=int.Parse(match.Groups[1].Value)-1;
        if(index<0||index>=issues.Count) return $"Escolha um item entre 1 e {issues.Count}.";
        var item=issues[index];
        return $"⚠️ {execution["name"]} — não conformidade {index+1} de {issues.Count}\n{item["label"]}\nResposta: {item["value"]}\nObservação: {(string.IsNullOrWhiteSpace(Convert.ToString(item["notes"]))?"não informada":item["notes"])}{(string.IsNullOrWhiteSpace(Convert.ToString(item["ai_short_reason"]))?"":$"\nAnálise: {item["ai_short_reason"]}")}{(Convert.ToInt64(item["evidence_id"]??0)>0?"\n📷 Evidência registrada.":"" )}\n\nDigite outro detalhe ou voltar para retornar ao menu.";
    }

    /// <summary>
    /// An expected value or operator left blank never flags a deviation. min and max compare
    /// the answer parsed as pt-BR, as in validation, with the expected value parsed with the
    /// current culture, and non-numeric values are never flagged.
    /// </summary>
    static bool IsNonconformity(string value,string expected,string op)
    { if(string.IsNullOrWhiteSpace(expected)||string.IsNullOrWhiteSpace(op))return false; if(op=="equals")return !value.Equals(expected,StringComparison.OrdinalIgnoreCase); if(op=="not_equals")return value.Equals(expected,StringComparison.OrdinalIgnoreCase); if(double.TryParse(value,NumberStyles.Any,CultureInfo.GetCultureInfo("pt-BR"),out var a)&&double.TryParse(expected,out var b)) return op=="min"?a<b:op=="max"&&a>b; return false; }

    /// <summary>
    /// Accepts only the prefix followed by exactly two comma-separated invariant numbers, such as
    /// "10.5,-20.25"; anything else returns false.
    /// </summary>
    static bool TryLocation(string value,out double latitude,out double longitude)
    { latitude=longitude=0; if(!value.StartsWith(LocationPrefix,StringComparison.Ordinal))return false; var p=value.Substring(LocationPrefix.Length).Split(',',StringSplitOptions.TrimEntries); return p.Length==2&&double.TryParse(p[0],NumberStyles.Float,CultureInfo.InvariantCulture,out latitude)&&double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out longitude); }

    /// <summary>
    /// Haversine great-circle distance: 12742000 is twice the mean Earth radius of 6,371 km, so the
    /// result is in metres.
    /// </summary>
    static double DistanceMeters(double lat1,double lon1,double lat2,double lon2)
    { double Radians(double x)=>x*Math.PI/180.0; var dLat=Radians(lat2-lat1); var dLon=Radians(lon2-lon1); var aa=Math.Sin(dLat/2)*Math.Sin(dLat/2)+Math.Cos(Radians(lat1))*Math.Cos(Radians(lat2))*Math.Sin(dLon/2)*Math.Sin(dLon/2); return 12742000*Math.Atan2(Math.Sqrt(aa),Math.Sqrt(1-aa)); }

    /// <summary>
    /// FormD splits accented letters into a base letter and a combining mark; dropping the marks
    /// and lower-casing turns "Não" into "nao".
    /// </summary>
    static string Normalize(string value)
    {
        var formD=value.Normalize(NormalizationForm.FormD);
        return new string(formD.Where(x=>char.GetUnicodeCategory(x)!=UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
    }

    static int CountQuestions(SqliteConnection c,long id)=>Convert.ToInt32(Scalar(c,"SELECT COUNT(*) FROM mc_questions WHERE checklist_id=@id",("@id",id)));

    static void EnsureCompatibility(SqliteConnection c)
    {
        Exec(c,"CREATE TABLE IF NOT EXISTS mc_evidence(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT NOT NULL,execution_id INTEGER NOT NULL,question_id INTEGER NOT NULL,media_type TEXT NOT NULL,file_name TEXT,file_path TEXT,mime_type TEXT,file_size INTEGER,source TEXT,metadata_json TEXT,created_at TEXT); CREATE TABLE IF NOT EXISTS mc_schedule_slots(id INTEGER PRIMARY KEY AUTOINCREMENT,tenant TEXT,checklist_id INTEGER,slot_key TEXT,status TEXT,assigned_user TEXT,assigned_group TEXT,available_from TEXT,due_at TEXT,grace_until TEXT,execution_id INTEGER,started_at TEXT,completed_at TEXT)");
        EnsureColumn(c,"mc_answers","evidence_id","INTEGER"); EnsureColumn(c,"mc_executions","last_activity_at","TEXT"); EnsureColumn(c,"mc_executions","current_question","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,"mc_executions","origin_channel","TEXT"); EnsureColumn(c,"mc_executions","row_version","INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(c,"mc_checklists","allow_parallel_executions","INTEGER NOT NULL DEFAULT 0"); EnsureColumn(c,"mc_checklists","require_start_location","INTEGER NOT NULL DEFAULT 0"); EnsureColumn(c,"mc_checklists","location_latitude","REAL"); EnsureColumn(c,"mc_checklists","location_longitude","REAL"); EnsureColumn(c,"mc_checklists","location_radius_meters","REAL NOT NULL DEFAULT 500"); EnsureColumn(c,"mc_questions","condition_field_key","TEXT"); EnsureColumn(c,"mc_questions","condition_operator","TEXT"); EnsureColumn(c,"mc_questions","condition_value","TEXT"); }
    /// <summary>
    /// Column names are compared case-insensitively. Table, column and definition are concatenated
    /// into the SQL text, so callers pass fixed literals.
    /// </summary>
    static void EnsureColumn(SqliteConnection c,string table,string column,string definition)
    {
        if(!Rows(c,"PRAGMA table_info("+table+")").Any(x=>string.Equals(Convert.ToString(x["name"]),column,StringComparison.OrdinalIgnoreCase))) Exec(c,$"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    /// <summary>
    /// Materialises every row as a column-name dictionary with database NULL mapped to null; if two
    /// columns share a name, the later one wins.
    /// </summary>
    static List<Dictionary<string,object?>> Rows(SqliteConnection c,string sql,params (string,object?)[] p)
    {
        using var cmd=Cmd(c,sql,p); using var r=cmd.ExecuteReader(); var list=new List<Dictionary<string,object?>>();
        while(r.Read()){var row=new Dictionary<string,object?>(); for(var i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i); list.Add(row);} return list;
    }
    static Dictionary<string,object?>? Row(SqliteConnection c,string sql,params (string,object?)[] p)=>Rows(c,sql,p).FirstOrDefault();
    /// <summary>
    /// A missing result becomes 0, which is why absent rows read as a count of 0 or as the text
    /// "0".
    /// </summary>
    static object? Scalar(SqliteConnection c,string sql,params (string,object?)[] p){using var cmd=Cmd(c,sql,p);return cmd.ExecuteScalar()??0;}
    static object? Scalar(SqliteConnection c,SqliteTransaction transaction,string sql,params (string,object?)[] p){using var cmd=Cmd(c,transaction,sql,p);return cmd.ExecuteScalar()??0;}
    static void Exec(SqliteConnection c,string sql,params (string,object?)[] p){using var cmd=Cmd(c,sql,p);cmd.ExecuteNonQuery();}
    /// <summary>
    /// The transactional variant returns the affected row count, which the media path uses to
    /// confirm that the execution advanced.
    /// </summary>
    static int Exec(SqliteConnection c,SqliteTransaction transaction,string sql,params (string,object?)[] p){using var cmd=Cmd(c,transaction,sql,p);return cmd.ExecuteNonQuery();}
    /// <summary>
    /// last_insert_rowid is per connection, so reading it right after the insert on the same
    /// connection yields that row's id.
    /// </summary>
    static long Insert(SqliteConnection c, string sql, params (string, object?)[] p)
    {
        Exec(c, sql, p);
        return Convert.ToInt64(Scalar(c, "SELECT last_insert_rowid()"));
    }
    static long Insert(SqliteConnection c, SqliteTransaction transaction, string sql, params (string, object?)[] p)
    {
        Exec(c, transaction, sql, p);
        return Convert.ToInt64(Scalar(c, transaction, "SELECT last_insert_rowid()"));
    }
    /// <summary>
    /// Null values are bound as DBNull.Value, so the column receives SQL NULL.
    /// </summary>
    static SqliteCommand Cmd(SqliteConnection c,string sql,params (string,object?)[] p){var cmd=c.CreateCommand();cmd.CommandText=sql;foreach(var (n,v) in p)cmd.Parameters.AddWithValue(n,v??DBNull.Value);return cmd;}
    /// <summary>
    /// Microsoft.Data.Sqlite requires commands on a connection with an active transaction to carry
    /// that transaction, so this variant sets it.
    /// </summary>
    static SqliteCommand Cmd(SqliteConnection c,SqliteTransaction transaction,string sql,params (string,object?)[] p){var cmd=Cmd(c,sql,p);cmd.Transaction=transaction;return cmd;}
}
