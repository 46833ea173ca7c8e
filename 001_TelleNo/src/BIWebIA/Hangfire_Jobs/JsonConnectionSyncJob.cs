/*
 * Runs a Hangfire background job that reads a JSON API connection stored in SQLite and writes its
 * rows into an offline table, reporting progress, log entries and a final email. Execute enqueues
 * ExecuteRun, and ExecuteRun and both ExecuteManualRun overloads all pass into ExecuteCore,
 * differing only in the manual flag and an optional cancellation marker. ExecuteCore finds the
 * connection row and checks a Hangfire control hash for a cancellation covering this run. It then
 * either streams batches into a stage and commits it, or reads the whole source and upserts it
 * when period reconciliation is on. JobId derives every lock, hash and status key from company,
 * name and user.
 */
using System.Data;
using System.Text.Json;
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Hangfire;
using Hangfire.Server;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BIWebIA.Hangfire_Jobs {
    public static class JsonConnectionSyncJob {
        /// <summary>
        /// Hashes company, name and user joined by "|" with SHA-256 and writes the digest as
        /// uppercase hex, so the same triple always yields the same "json-sync-" id of 64 hex
        /// digits.
        /// </summary>
        public static string JobId(string company, string name, string user) =>
            "json-sync-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(company + "|" + name + "|" + user)));
        /// <summary>
        /// Returns the first 'json' row matching company, name and user, or null if none matches. A
        /// null stored usuario and a null user argument are both compared as the empty string.
        /// Loading into a DataTable keeps the row usable after the reader and connection are
        /// disposed.
        /// </summary>
        public static DataRow? Find(BaseController controller, string company, string name, string user) {
            using var con = new SqliteConnection(controller.fconexaocon()); con.Open();
            using var command = con.CreateCommand(); command.CommandText = "SELECT * FROM conexoes WHERE empresa=$company AND nome=$name AND coalesce(usuario,'')=$user AND tipo='json'"; command.Parameters.AddWithValue("$company", company); command.Parameters.AddWithValue("$name", name); command.Parameters.AddWithValue("$user", user ?? ""); using var reader = command.ExecuteReader(); var table = new DataTable(); table.Load(reader); return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// Names the Hangfire hash holding this connection's control entries: the current jobId,
        /// cancelledThroughUtc and emailError.
        /// </summary>
        public static string ControlKey(string company, string name, string user) => JobId(company, name, user) + ":execution";
        /// <summary>
        /// A blank id, an unknown job or any other state, such as Succeeded, Failed or Deleted,
        /// returns false.
        /// </summary>
        public static bool IsPending(string jobId) {
            if (string.IsNullOrWhiteSpace(jobId)) return false;
            using var connection = JobStorage.Current.GetConnection(); var state = connection.GetJobData(jobId)?.State;
            return state == "Enqueued" || state == "Scheduled" || state == "Processing" || state == "Awaiting";
        }
        /// <summary>
        /// Logs the final text, then tries the email. An email failure does not propagate; it is
        /// stored as emailError in the control hash, and any error while storing it is swallowed
        /// too.
        /// </summary>
        public static void Notify(BaseController controller, DataRow row, string company, string name, string user, string result,
            DateTimeOffset? startedAt = null, DateTimeOffset? finishedAt = null, DateTimeOffset? queuedAt = null, string execution = "") {
            var logText = JsonSyncRunLog.Format(company, name, execution, queuedAt, startedAt, finishedAt ?? DateTimeOffset.Now, result);
            controller.grava_log("JSON carga finalizada", logText);
            try { JsonSyncEmail.Send(controller, row, company, name, logText); } catch (Exception emailEx) {
                try { using var connection = JobStorage.Current.GetConnection(); connection.SetRangeInHash(ControlKey(company, name, user),
                    new Dictionary<string, string> { ["emailError"] = "Não foi possível enviar o e-mail de log (" + emailEx.GetType().Name + "). Confira o SMTP configurado." }); } catch { }
            }
        }
        /// <summary>
        /// Only enqueues ExecuteRun. Hangfire substitutes the real PerformContext and cancellation
        /// token for the null and None placeholders when the job runs.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public static void Execute(string company, string name, string user) =>
            BackgroundJob.Enqueue(() => ExecuteRun(company, name, user, null, CancellationToken.None));
        [AutomaticRetry(Attempts = 0)]
        public static void ExecuteRun(string company, string name, string user, PerformContext? context, CancellationToken cancellationToken) => ExecuteCore(company, name, user, context, cancellationToken, false);
        [AutomaticRetry(Attempts = 0)]
        public static void ExecuteManualRun(string company, string name, string user, PerformContext? context, CancellationToken cancellationToken) => ExecuteCore(company, name, user, context, cancellationToken, true);
        /// <summary>
        /// Only this overload passes a cancellation marker on to JsonSyncCancellation.CoversRun.
        /// The other entry points pass null.
        /// </summary>
        [AutomaticRetry(Attempts = 0)]
        public static void ExecuteManualRun(string company, string name, string user, string? cancellationMarker, PerformContext? context, CancellationToken cancellationToken) => ExecuteCore(company, name, user, context, cancellationToken, true, cancellationMarker);

        private static void ExecuteCore(string company, string name, string user, PerformContext? context, CancellationToken cancellationToken, bool manual, string? cancellationMarker = null) {
            using var connection = JobStorage.Current.GetConnection();
            var id = JobId(company, name, user);
            var control = ControlKey(company, name, user);
            // Held for the whole method, this lock serializes runs of the same connection. It is
            // taken before the try, so a lock timeout writes no status or log.
            using var cacheLock = connection.AcquireDistributedLock(id + ":cache", TimeSpan.FromSeconds(30));
            var controller = new BaseController();
            var accessor = ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
            // Saved so the finally block can restore it after the synthetic context set below.
            var previousContext = accessor.HttpContext;
            DataRow? row = null;
            var result = "";
            var readRows = 0;
            DateTimeOffset? startedAt = null;
            // CreatedAt is treated as UTC and shown in local time. It is null when no
            // PerformContext is supplied.
            var queuedAt = context is null ? (DateTimeOffset?)null
                : new DateTimeOffset(DateTime.SpecifyKind(context.BackgroundJob.CreatedAt, DateTimeKind.Utc)).ToLocalTime();
            // The execution id is the Hangfire job id, or a 32-digit hex GUID without a context.
            var execution = context?.BackgroundJob.Id ?? Guid.NewGuid().ToString("N");
            // Set only when a run is interrupted by shutdown rather than deleted, so the finally
            // block logs an interruption instead of notifying.
            var runStarted = false;
            var stage = "Preparação";
            // Becomes true once data is committed. It decides the wording of the failure message
            // and stops the stage from being abandoned.
            var recoveryReady = false;
            try {
                // A background thread has no request, so a fresh context with a unique "ctx" item
                // gives ContextManager a scope for company and login.
                accessor.HttpContext = new DefaultHttpContext { Items = { ["ctx"] = Guid.NewGuid().ToString("N") } };
                ContextManager.SetValue("lempresa", company);
                ContextManager.SetValue("login", user ?? "");
                row = Find(controller, company, name, user);
                // With no matching connection the result stays empty, so the finally block sends
                // no notification.
                if (row is null) return;
                // Under this lock the cancellation check and the jobId write happen together
                // relative to other holders of the same lock.
                using (connection.AcquireDistributedLock(id + ":control", TimeSpan.FromSeconds(10))) {
                    var controlValues = connection.GetAllEntriesFromHash(control);
                    var cancelledThrough = controlValues?.GetValueOrDefault("cancelledThroughUtc");
                    // The run is skipped when the recorded cancellation covers this job's creation
                    // time or the job is already Deleted. Status and result are written only if
                    // the hash still names this job as current; otherwise it leaves silently.
                    if (context is not null && (JsonSyncCancellation.CoversRun(cancelledThrough, context.BackgroundJob.CreatedAt, cancellationMarker) ||
                            connection.GetJobData(context.BackgroundJob.Id)?.State == "Deleted")) {
                        if (controlValues?.GetValueOrDefault("jobId") == context.BackgroundJob.Id) {
                            ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "cancelled", "Carga cancelada antes de iniciar. Dados preservados.", 0, 0);
                            result = "Carga cancelada antes de iniciar. Nenhum registro alterado.";
                        }
                        return;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Marks this job as current and clears an earlier email error. Without a
                    // context the jobId becomes empty.
                    connection.SetRangeInHash(control, new Dictionary<string, string> { ["jobId"] = context?.BackgroundJob.Id ?? "", ["emailError"] = "" });
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Scheduled runs obey the schedule switch, while manual runs skip that check.
                if (!manual && !JsonApiConnectionReader.ScheduleActive(row)) {
                    ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "cancelled", "Carga não executada: agendamento desativado.", 0, 0);
                    result = "Processamento cancelado: agendamento desativado. Nenhum registro alterado.";
                    return;
                }
                startedAt = DateTimeOffset.Now;
                controller.grava_log("JSON carga iniciada", JsonSyncRunLog.Format(company, name, execution, queuedAt, startedAt, null, "Processamento iniciado."));
                ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "running", "", 0, 0, newExecution: true);
                stage = "Validação da configuração";
                var options = JsonApiOptions.Parse(JsonApiConnectionReader.OptionsText(row));
                options.Validate();
                if (!options.Enabled || string.IsNullOrWhiteSpace(options.KeyField)) throw new JsonApiConnectionReader.LoadException("Ative a extração JSON e informe o campo chave incremental.");
                // With details enabled, rows are keyed by (KeyField, detail_index) and replaced by
                // DetailIdField. Otherwise the key is the single field and no replace column is
                // used.
                var schedule = new ErpOfflineSchedule {
                    Id = id, Provider = "json", EndpointKey = name, TableName = JsonApiConnectionReader.TableName(name, user),
                    KeyColumns = options.DetailEnabled ? new[] { options.KeyField, "detail_index" } : new[] { options.KeyField },
                    ReplaceRowsByColumn = options.DetailEnabled ? options.DetailIdField : ""
                };
                int added = 0, updated = 0, processed = 0, removed = 0;

                // The non-reconciling path stages rows. Each batch must contain the key column,
                // and the progress callback keeps readRows current for later messages.
                if (!options.ReconcilePeriod) {
                    stage = "Preparação SQLite";
                    var jsonStage = ErpOfflineService.BeginJsonStage(controller, company, schedule);
                    try {
                        stage = "Consulta à API";
                        JsonApiConnectionReader.ReadBatches(controller, row, options,
                            (batch, token) => {
                                if (!batch.Columns.Contains(options.KeyField)) throw new JsonApiConnectionReader.LoadException("A chave incremental deve ser uma coluna do resultado.");
                                ErpOfflineService.AppendJsonStage(controller, company, schedule, jsonStage, batch, token);
                                return Task.CompletedTask;
                            },
                            (detail, rows) => { readRows = rows; ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "running", detail, 0, 0, rows); },
                            cancellationToken);
                        // Checked after reading so that a cancellation before commit leaves the
                        // stage uncommitted and abandoned.
                        cancellationToken.ThrowIfCancellationRequested();
                        stage = "Gravação dos dados";
                        ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "running", "Finalizando SQLite", 0, 0, readRows);
                        (int processedRows, int storedAdded, int storedUpdated) = ErpOfflineService.CommitJsonStage(controller, company, schedule, jsonStage, cancellationToken);
                        processed = processedRows;
                        added = storedAdded; updated = storedUpdated;
                        recoveryReady = true;
                    } finally {
                        // Any exit before a successful commit abandons the stage. A cleanup error
                        // is only logged, so the original exception keeps propagating.
                        if (!recoveryReady) {
                            try { ErpOfflineService.AbandonJsonStage(controller, company, schedule, jsonStage); }
                            catch (Exception cleanupEx) { controller.grava_log("JSON limpeza da preparação", cleanupEx.Message); }
                        }
                    }
                }

                // The reconciling path reads the whole source into one table. The key column is
                // required only when rows came back.
                if (options.ReconcilePeriod) {
                    stage = "Consulta à API";
                    var source = JsonApiConnectionReader.Read(controller, row, company, true,
                        (detail, rows) => { readRows = rows; ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "running", detail, 0, 0, rows); },
                        cancellationToken);
                    if (source.Rows.Count > 0 && !source.Columns.Contains(options.KeyField)) throw new JsonApiConnectionReader.LoadException("A chave incremental deve ser uma coluna do resultado.");
                    cancellationToken.ThrowIfCancellationRequested();
                    // An empty source is still written when JsonPeriodReconciliation.From yields a
                    // value for it.
                    if (source.Rows.Count > 0 || JsonPeriodReconciliation.From(source) != null) {
                        stage = "Gravação dos dados";
                        ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "running", "Gravando no SQLite", 0, 0, source.Rows.Count);
                        processed = ErpOfflineService.Upsert(controller, company, schedule, source, (inserted, existing) => { added = inserted; updated = existing; }, cancellationToken);
                        recoveryReady = true;
                    }
                    // A missing or non-int property counts as 0. The staging path never sets
                    // removed, so it reports 0.
                    removed = source.ExtendedProperties["MyBI_JsonRemovedRows"] is int removedRows ? removedRows : 0;
                }
                stage = "Finalização";
                // The detail is the JSON of the counts, e.g. {"added":3,"updated":2,"removed":0},
                // with processed as the row count.
                ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "completed", JsonSerializer.Serialize(new { added, updated, removed }), 0, 0, processed);
                result = $"{processed} registros processados. Adicionados: {added}. Atualizados: {updated}. Removidos do período: {removed}.";
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                var cancelled = context is not null && connection.GetJobData(context.BackgroundJob.Id)?.State == "Deleted";
                ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", cancelled ? "cancelled" : "queued", cancelled ? "Carga cancelada. Dados anteriores e vínculos do projeto preservados." : "Carga interrompida pelo reinício do serviço; aguardando retomada.", 0, 0, readRows);
                runStarted = !cancelled;
                result = cancelled
                    ? $"Processamento cancelado. {readRows} registros lidos; alterações desta execução não foram gravadas."
                    : "";
                throw;
            } catch (Exception ex) {
                // The message names the failed stage and says whether the data had already been
                // committed.
                var logText = "Falha na carga JSON: " + JsonSyncFailure.Describe(ex) + " Etapa: " + stage + ". Execução: " + execution + ". " + (recoveryReady ? "Os dados foram gravados; houve falha na finalização." : "Os dados anteriores foram preservados.");
                result = logText + " Registros lidos: " + readRows + ".";
                controller.grava_log("JSON falha na carga", JsonSyncRunLog.Format(company, name, execution, queuedAt, startedAt, DateTimeOffset.Now, result));
                ErpOfflineService.SetScheduleSyncStatus(controller, company, id, "json", "failed", error: logText, rowCount: readRows);
                throw;
            } finally {
                var finishedAt = DateTimeOffset.Now;
                try {
                    // A non-empty result triggers Notify. A shutdown after start gets an
                    // interruption log instead. The previous HttpContext is restored in every
                    // case.
                    if (row is not null && result.Length > 0) Notify(controller, row, company, name, user, result, startedAt, finishedAt, queuedAt, execution);
                    else if (runStarted && startedAt != null) {
                        controller.grava_log("JSON carga interrompida", JsonSyncRunLog.Format(company, name, execution, queuedAt, startedAt, finishedAt, "Interrompida pelo serviço; aguardando retomada no Hangfire."));
                    }
                } finally { accessor.HttpContext = previousContext; }
            }
        }
    }
}
