/*
 * Adds controller actions for JSON API connections: an admin-only raw export of the API responses
 * as a zip, and saving, recovering and cancelling scheduled or manual Hangfire sync runs for a
 * connection. Each action resolves the company from the context and the login from the session,
 * then loads the connection row through JsonConnectionSyncJob.Find. The scheduling actions work on
 * one Hangfire hash per connection, found by ControlKey, which stores the current run's "jobId"
 * and a "cancelledThroughUtc" marker. Changes to that hash are made under a distributed lock named
 * after JobId plus ":control". Saving also takes a ":cache" lock, and recovery takes ":cache"
 * before ":control".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BIWebIA.Hangfire_Jobs;
using TelleNo.Architecture.Web.Services;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// Rejects a missing login or company with 401 and non-admins with 403, before anything
        /// touches the connection or the remote API.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ExportarRespostaBrutaJson([FromBody] JsonRawExportInput input)
        {
            string company = ContextManager.GetValue("lempresa") ?? "";
            if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(company)) return Unauthorized();
            if (Session("adm") != "sim") return Forbid();
            // A null row means no connection is saved under this company, name and user, so there
            // is nothing to export.
            DataRow dt = JsonConnectionSyncJob.Find(this, company, input.Nome, input.Usuario);
            if (dt == null) return NotFound(new { erro = "Salve a conexão antes de exportar." });
            JsonApiOptions options = JsonApiOptions.Parse(JsonApiConnectionReader.OptionsText(dt));
            // The export needs parameterised extraction to be enabled and the row's "bget" value
            // to read "True" in any letter case; any other combination is refused with 400.
            if (!options.Enabled || !string.Equals(dt["bget"].ToString(), "True", StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { erro = "A exportação bruta está disponível para conexões GET com extração parametrizada ativa." });
            // Validation, parameter preparation and the period and variation overrides all run
            // inside one try, so any exception they raise becomes the same generic 400 message.
            string parameters;
            try
            {
                options.Validate();
                parameters = JsonApiConnectionReader.PrepareParameters(this, dt["parameters"].ToString(),
                    dt["mask_data"].ToString(), options.DateFormat);
                // The prepared parameter string is parsed as a query string so that the date
                // parameters can be replaced by key rather than appended.
                var query = System.Web.HttpUtility.ParseQueryString(parameters);
                // Supplying only one of the two dates still enters this branch, and the missing
                // date then fails TryParseExact, so a partial period is rejected instead of half
                // applied.
                if (!string.IsNullOrWhiteSpace(input.DataInicio) || !string.IsNullOrWhiteSpace(input.DataFim))
                {
                    if (string.IsNullOrWhiteSpace(options.StartDateParameter) ||
                        string.IsNullOrWhiteSpace(options.EndDateParameter) ||
                        !DateTime.TryParseExact(input.DataInicio, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out DateTime dataInicio) ||
                        !DateTime.TryParseExact(input.DataFim, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out DateTime dataFim) || dataFim < dataInicio)
                        return BadRequest(new { erro = "Informe as duas datas em ordem válida e configure os parâmetros de período na aba Paginação." });
                    // Dates arrive as yyyy-MM-dd and are re-rendered in the connection's
                    // DateFormat. The trimmed parameter names replace any existing values under
                    // those keys.
                    query[options.StartDateParameter.Trim()] = dataInicio.ToString(options.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                    query[options.EndDateParameter.Trim()] = dataFim.ToString(options.DateFormat, System.Globalization.CultureInfo.InvariantCulture);
                }
                if (!string.IsNullOrWhiteSpace(input.Variacao))
                {
                    if (string.IsNullOrWhiteSpace(options.VariantParameter))
                        return BadRequest(new { erro = "Configure o parâmetro das variações na aba Paginação antes de selecionar uma variação." });
                    // Narrows the export to the single chosen variant by overwriting
                    // options.Variants on this parsed copy, which is later passed to WriteAsync;
                    // the saved configuration is not changed.
                    options.Variants = new[] { input.Variacao.Trim() };
                }
                // Serialises the query back to a string, so it carries any date overrides made
                // above.
                parameters = query.ToString();
            }
            catch (Exception)
            {
                return BadRequest(new { erro = "Não foi possível preparar a consulta. Confira os parâmetros e a configuração salva da conexão." });
            }
            // A random GUID in "N" format (32 hex digits) gives each export its own temp file
            // name, and CreateNew makes creation fail rather than reuse an existing file.
            string file = Path.Combine(Path.GetTempPath(), "mybi-json-export-" + Guid.NewGuid().ToString("N") + ".zip");
            // DeleteOnClose ties the temp file's lifetime to this stream. The file goes away when
            // the stream is disposed, whether by the File result after the response is sent or by
            // the catch below.
            var stream = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.None, BufferSize = 65536, Options = FileOptions.DeleteOnClose | FileOptions.Asynchronous };
            // On Unix the file is created readable and writable by the owning user only.
            if (!OperatingSystem.IsWindows()) stream.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            var target = new FileStream(file, stream);
            try
            {
                // Passing RequestAborted lets a client disconnect stop the remote fetching. The
                // returned flag tells whether the export finished completely.
                bool complete = await JsonRawExport.WriteAsync(target, dt["servidor"].ToString(), dt["pheader"].ToString(), parameters, options, HttpContext.RequestAborted);
                // Rewinds the stream after writing so the response streams the zip from its first
                // byte.
                target.Position = 0;
                Response.Headers["Cache-Control"] = "no-store";
                // The zip is returned even when incomplete, so this header is the only way for the
                // client to learn whether it holds all the data.
                Response.Headers["X-Json-Export-Complete"] = complete ? "true" : "false";
                return File(target, "application/zip", "json-bruto-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".zip");
            }
            catch
            {
                // Disposal happens only on failure, because on success the FileStreamResult owns
                // the stream. The exception is then rethrown unchanged.
                await target.DisposeAsync();
                throw;
            }
        }
        private void EnsureJsonOptionsSchema()
        {
            using (var c = new SqliteConnection(fconexaocon()))
            {
                c.Open();
                using (var q = c.CreateCommand())
                {
                    q.CommandText = "PRAGMA table_info(conexoes)";
                    var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var r = q.ExecuteReader()) while (r.Read()) columns.Add(r.GetString(1));
                    foreach (var name in new[] { "json_options", "json_cron", "json_log_email" })
                        if (!columns.Contains(name)) using (var m = c.CreateCommand()) { m.CommandText = "ALTER TABLE conexoes ADD COLUMN " + name + " TEXT"; m.ExecuteNonQuery(); }
                }
            }
        }
        /// <summary>
        /// Stores the JSON options and log e-mail for one connection, first making sure the columns
        /// exist. coalesce keeps the stored value wherever the input field is null, so a null
        /// leaves that column unchanged.
        /// </summary>
        private void SaveJsonOptions(IConexoesInput input, string company)
        {
            EnsureJsonOptionsSchema();
            using (var c = new SqliteConnection(fconexaocon()))
            {
                c.Open();
                using (var u = c.CreateCommand())
                {
                    u.CommandText = "UPDATE conexoes SET json_options=coalesce($options,json_options)," +
                        "json_log_email=coalesce($email,json_log_email) " +
                        "WHERE empresa=$company AND nome=$name AND coalesce(usuario,'')=$user";
                    u.Parameters.AddWithValue("$options", (object)input.json_options ?? System.DBNull.Value);
                    u.Parameters.AddWithValue("$email", (object)input.json_log_email ?? System.DBNull.Value);
                    u.Parameters.AddWithValue("$company", company);
                    u.Parameters.AddWithValue("$name", input.nome);
                    u.Parameters.AddWithValue("$user", input.usuario ?? "");
                    u.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Saves the cron and log e-mail, can start a manual run and keeps the Hangfire recurring
        /// job in line with the cron. Every exception is turned into ok=false: a lock timeout gets
        /// a fixed message, anything else returns ex.Message.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarAgendamentoJson([FromBody] JsonScheduleInput input)
        {
            try
            {
                string company = ContextManager.GetValue("lempresa") ?? "";
                if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(company)) return Unauthorized();
                // The address is validated before the schema change and the row lookup, so any
                // exception raised here goes straight to the generic catch with its own message.
                string email = JsonSyncEmail.ValidateAddress(input.EmailLog);
                EnsureJsonOptionsSchema();
                DataRow dt = JsonConnectionSyncJob.Find(this, company, input.Nome, input.Usuario);
                if (dt == null) return Json(new { ok = false, msg = "Salve a conexão antes de agendar." });
                // Period reconciliation is accepted only when the saved server parses as an
                // absolute URI that JsonPeriodReconciliation.Supports accepts.
                if (input.ReconcilePeriod == true)
                {
                    if (!Uri.TryCreate(dt["servidor"]?.ToString(), UriKind.Absolute, out Uri endpoint) ||
                        !JsonPeriodReconciliation.Supports(endpoint))
                        return Json(new { ok = false, msg = "Desmarque 'Remover registros do período' na aba Agendamento. Essa opção é exclusiva do BomControle Financeiro/PesquisaDetalhada." });
                }
                string optionsText = JsonApiConnectionReader.OptionsText(dt);
                // An empty options text is treated as "{}", so the ReconcilePeriod flag can still
                // be written into a fresh object.
                JObject options = JObject.Parse(string.IsNullOrEmpty(optionsText) ? "{}" : optionsText);
                if (input.ReconcilePeriod.HasValue) options["ReconcilePeriod"] = input.ReconcilePeriod.Value;
                // Running now or scheduling requires enabled extraction and a key field. The check
                // reads the stored options again through JsonApiOptions, so the ReconcilePeriod
                // change above does not affect it.
                if (input.ExecutarAgora || !string.IsNullOrWhiteSpace(input.Cron))
                {
                    var options2 = JsonApiOptions.Parse(JsonApiConnectionReader.OptionsText(dt));
                    options2.Validate();
                    if (!options2.Enabled || string.IsNullOrWhiteSpace(options2.KeyField))
                        return Json(new { ok = false, msg = "Ative a extração parametrizada e informe a chave para atualização incremental." });
                }
                // An empty cron skips this check and later means the schedule is being turned off.
                if (!string.IsNullOrWhiteSpace(input.Cron) && !ValidCron(input.Cron))
                    return Json(new { ok = false, msg = "Informe uma recorrência Cron válida com 5 campos." });
                string jobId = JsonConnectionSyncJob.JobId(company, input.Nome, input.Usuario);
                // The ":cache" lock waits only one second, so a concurrent save or recovery for
                // the same connection fails fast with the lock-timeout message.
                using (var api = JobStorage.Current.GetConnection())
                using (api.AcquireDistributedLock(jobId + ":cache", TimeSpan.FromSeconds(1)))
                {
                    string controlKey = JsonConnectionSyncJob.ControlKey(company, input.Nome, input.Usuario);
                    string current = api.GetAllEntriesFromHash(controlKey)?.GetValueOrDefault("jobId");
                    // Refuses a second manual run while the run recorded in the control hash is
                    // still pending. Saving only a cron is still allowed.
                    if (input.ExecutarAgora && JsonConnectionSyncJob.IsPending(current))
                        return Json(new { ok = false, msg = "Já existe uma carga em andamento. Aguarde ou cancele antes de executar novamente." });
                    if (input.ExecutarAgora || !string.IsNullOrWhiteSpace(input.Cron))
                    {
                        ErpOfflineService.EnsureJsonTable(this, company,
                            JsonApiConnectionReader.TableName(input.Nome, input.Usuario), null);
                        // Writes a "waiting" status with zero counts only when the connection has
                        // no schedule status and its table has no last sync. An existing status or
                        // sync history is never overwritten here.
                        if (!ErpOfflineService.GetScheduleSyncStatuses(this, company, "json").ContainsKey(jobId) &&
                            string.IsNullOrWhiteSpace(ErpOfflineService.GetTableSyncStatus(this, company,
                                JsonApiConnectionReader.TableName(input.Nome, input.Usuario))?.LastSync))
                            ErpOfflineService.SetScheduleSyncStatus(this, company, jobId, "json", "waiting",
                                "SQLite preparado. Nenhuma carga concluída — 0 linhas.", 0, 0, 0);
                    }
                    if (string.IsNullOrWhiteSpace(input.Cron))
                    {
                        // An empty cron removes the recurring job, leaving the local table and its
                        // data untouched.
                        RecurringJob.RemoveIfExists(jobId);
                    }
                    else
                    {
                        // The recurring job runs in the server's local time zone and receives
                        // CancellationToken.None in the stored expression.
                        RecurringJob.AddOrUpdate(jobId, () => JsonConnectionSyncJob.ExecuteRun(
                            company, input.Nome, input.Usuario, null, CancellationToken.None),
                            input.Cron, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                    }
                    using (var c = new SqliteConnection(fconexaocon()))
                    {
                        c.Open();
                        using (var u = c.CreateCommand())
                        {
                            // The connection row is updated before any manual enqueue. If the
                            // enqueue then fails, the new cron, e-mail and options stay saved.
                            u.CommandText = "UPDATE conexoes SET json_cron=$cron,json_log_email=$email,json_options=$options " +
                                "WHERE empresa=$company AND nome=$name AND coalesce(usuario,'')=$user";
                            u.Parameters.AddWithValue("$options", options.ToString(Newtonsoft.Json.Formatting.None));
                            // A null cron is stored as "", the same value that the empty check
                            // above treats as "no schedule".
                            u.Parameters.AddWithValue("$cron", input.Cron ?? "");
                            u.Parameters.AddWithValue("$email", email);
                            u.Parameters.AddWithValue("$company", company);
                            u.Parameters.AddWithValue("$name", input.Nome);
                            u.Parameters.AddWithValue("$user", input.Usuario ?? "");
                            u.ExecuteNonQuery();
                            if (input.ExecutarAgora)
                            {
                                // The status is set to "queued" before the enqueue, and the catch
                                // below replaces it with "failed" if the hand-off to Hangfire
                                // throws.
                                ErpOfflineService.SetScheduleSyncStatus(this, company, jobId, "json", "queued");
                                try
                                {
                                    using (api.AcquireDistributedLock(jobId + ":control", TimeSpan.FromSeconds(10)))
                                    {
                                        // Reads the cancellation marker before enqueueing and
                                        // passes it to the manual run. The run can then compare it
                                        // with the hash to see whether it was cancelled after it
                                        // was queued.
                                        string markerBefore = api.GetAllEntriesFromHash(controlKey)
                                            ?.GetValueOrDefault("cancelledThroughUtc") ?? "";
                                        string id = BackgroundJob.Enqueue(() => JsonConnectionSyncJob.ExecuteManualRun(
                                            company, input.Nome, input.Usuario, markerBefore, null, CancellationToken.None));
                                        // Records the new job as the connection's current run and
                                        // clears any earlier emailError in the same write.
                                        api.SetRangeInHash(controlKey, new Dictionary<string, string> { ["jobId"] = id, ["emailError"] = "" });
                                    }
                                }
                                catch
                                {
                                    ErpOfflineService.SetScheduleSyncStatus(this, company, jobId, "json", "failed", "",
                                        0, 0, 0, "Não foi possível enviar a carga ao Hangfire.");
                                    // The rethrow reaches the outer handlers, so a ":control" lock
                                    // timeout shows the running-load message and any other error
                                    // shows its own message.
                                    throw;
                                }
                                return Json(new
                                {
                                    ok = true,
                                    msg = string.IsNullOrWhiteSpace(input.Cron) ?
                                        "Carga manual enviada para execução. O agendamento permanece desativado. Acompanhe o andamento abaixo." :
                                        "Carga manual enviada para execução. O agendamento permanece ativo. Acompanhe o andamento abaixo."
                                });
                            }
                        }
                    }
                    return Json(new
                    {
                        ok = true,
                        msg = string.IsNullOrWhiteSpace(input.Cron) ?
                            "Agendamento desativado. A conexão volta a consultar a API; os dados locais foram preservados." :
                            "Agendamento ativo. Consulte abaixo o andamento da carga. Recorrência no horário do servidor."
                    });
                }
            }
            catch (DistributedLockTimeoutException)
            {
                return Json(new { ok = false, msg = "Há uma carga em execução. Aguarde ou cancele antes de alterar o agendamento." });
            }
            catch (Exception ex) { return Json(new { ok = false, msg = ex.Message }); }
        }
        /// <summary>
        /// Lets a user release a run stuck in "running" or "queued" once Hangfire no longer holds
        /// an active job for it. It records a cancellation and leaves the data in place.
        /// </summary>
        [HttpPost]
        public IActionResult RecuperarPendenciaJson([FromBody] JsonScheduleInput input)
        {
            string company = ContextManager.GetValue("lempresa") ?? "";
            if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(company)) return Unauthorized();
            try
            {
                string jobId = JsonConnectionSyncJob.JobId(company, input.Nome, input.Usuario);
                using (var api = JobStorage.Current.GetConnection())
                using (api.AcquireDistributedLock(jobId + ":cache", TimeSpan.FromSeconds(1)))
                using (api.AcquireDistributedLock(jobId + ":control", TimeSpan.FromSeconds(10)))
                {
                    DataRow connection = JsonConnectionSyncJob.Find(this, company, input.Nome, input.Usuario);
                    if (connection == null) return NotFound();
                    string controlKey = JsonConnectionSyncJob.ControlKey(company, input.Nome, input.Usuario);
                    string expected = api.GetAllEntriesFromHash(controlKey)?.GetValueOrDefault("jobId") ?? "";
                    // The caller must send the run id it last saw. When no run is stored, only an
                    // empty Execucao matches.
                    if (expected != (input.Execucao ?? ""))
                        return Json(new { ok = false, msg = "A execução mudou. Atualize o andamento e tente novamente." });
                    string state = string.IsNullOrWhiteSpace(expected) ? null : api.GetJobData(expected)?.State;
                    var statuses = ErpOfflineService.GetScheduleSyncStatuses(this, company, "json");
                    statuses.TryGetValue(jobId, out var status);
                    // Because && binds tighter than ||, release proceeds only when the status is
                    // "running" or "queued" and the Hangfire state is empty, unknown or
                    // "Succeeded".
                    if (status?.Status != "running" && status?.Status != "queued" || state != "Succeeded" && !string.IsNullOrWhiteSpace(state))
                        return Json(new { ok = false, msg = "O andamento mudou ou ainda existe uma tarefa pendente. Atualize a tela." });
                    // Writes the current UTC time in round-trip "O" format as cancelledThroughUtc,
                    // the marker that manual runs receive as their starting value.
                    api.SetRangeInHash(controlKey, new Dictionary<string, string>
                        { ["cancelledThroughUtc"] = DateTimeOffset.UtcNow.ToString("O") });
                    ErpOfflineService.SetScheduleSyncStatus(this, company, jobId, "json",
                        "cancelled", "Pendência encerrada. Dados preservados. Você pode executar uma nova carga.");
                    return Json(new { ok = true, msg = "Pendência encerrada. Dados preservados. Clique em Executar Agora para iniciar uma nova carga." });
                }
            }
            catch (DistributedLockTimeoutException)
            {
                return Json(new { ok = false, msg = "Existe uma carga ativa ou uma alteração em andamento. Aguarde e atualize o andamento." });
            }
            catch (Exception)
            {
                return Json(new { ok = false, msg = "Não foi possível verificar a execução. A pendência não foi liberada; tente novamente." });
            }
        }
        /// <summary>
        /// Cancels the connection's current Hangfire job if it is still enqueued, scheduled,
        /// processing or awaiting. There is no try here, so a ":control" lock timeout or a storage
        /// error surfaces as an exception.
        /// </summary>
        [HttpPost]
        public IActionResult CancelarCargaJson([FromBody] JsonScheduleInput input)
        {
            string company = ContextManager.GetValue("lempresa") ?? "";
            if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(company)) return Unauthorized();
            DataRow dt = JsonConnectionSyncJob.Find(this, company, input.Nome, input.Usuario);
            if (dt == null) return NotFound();
            using (var api = JobStorage.Current.GetConnection())
            {
                string key = JsonConnectionSyncJob.ControlKey(company, input.Nome, input.Usuario);
                using (api.AcquireDistributedLock(JsonConnectionSyncJob.JobId(company, input.Nome, input.Usuario) + ":control",
                    TimeSpan.FromSeconds(10)))
                {
                    string jobId = api.GetAllEntriesFromHash(key)?.GetValueOrDefault("jobId");
                    // Both a missing stored run and a mismatch with the caller's Execucao are
                    // refused, so a stale screen cannot cancel a newer run.
                    if (string.IsNullOrWhiteSpace(jobId) || input.Execucao != jobId)
                        return Json(new { ok = false, msg = "A execução mudou. Atualize o andamento antes de cancelar." });
                    // Up to three attempts: each attempt reads the state again and deletes only
                    // from that exact state, so a job that moves on in between is retried instead
                    // of being deleted blindly.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        var data = api.GetJobData(jobId);
                        if (data?.State != "Enqueued" && data?.State != "Scheduled" && data?.State != "Processing" && data?.State != "Awaiting")
                            return Json(new { ok = false, msg = "Esta carga já terminou ou já foi cancelada." });
                        // The marker time is taken before the delete, so it never falls after the
                        // moment the job was removed.
                        string cancelledUntil = DateTimeOffset.UtcNow.ToString("O");
                        // Delete with an expected state returns false when the job has already
                        // left that state, which sends control to the next attempt.
                        if (BackgroundJob.Delete(jobId, data.State))
                        {
                            api.SetRangeInHash(key, new Dictionary<string, string> { ["cancelledThroughUtc"] = cancelledUntil });
                            // A job that was not yet processing never ran, so this action writes
                            // the "cancelled" status and the notification itself. For a processing
                            // job it only writes the marker.
                            if (data.State != "Processing")
                            {
                                ErpOfflineService.SetScheduleSyncStatus(this, company,
                                    JsonConnectionSyncJob.JobId(company, input.Nome, input.Usuario), "json",
                                    "cancelled", "Carga cancelada antes de iniciar. Dados e vínculos preservados.");
                                BIWebIA.Hangfire_Jobs.JsonConnectionSyncJob.Notify(this, dt, company, input.Nome, input.Usuario,
                                    "Processamento cancelado antes de iniciar. 0 registros processados.", queuedAt:
                                        new DateTimeOffset(DateTime.SpecifyKind(data.CreatedAt, DateTimeKind.Utc)).ToLocalTime(), execution: jobId);
                            }
                            return Json(new { ok = true, msg = "Cancelamento solicitado para a carga atual e as cargas anteriores ainda na fila. Aguarde a confirmação; os próximos horários do agendamento permanecem ativos." });
                        }
                    }
                    // Reached after three failed deletes, meaning the job kept changing state
                    // between the read and the delete.
                    return Json(new { ok = false, msg = "A execução mudou de estado. Atualize o andamento e tente novamente." });
                }
            }
        }
    }
}
