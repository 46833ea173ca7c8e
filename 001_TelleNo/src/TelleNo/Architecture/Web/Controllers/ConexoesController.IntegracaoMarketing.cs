/*
 * Serves two separate groups of actions. The first clears or reports the state of a JSON API
 * connection's load: it combines a local sync-status registry, the company's "json" SQLite file
 * and Hangfire job data. The second reads and writes marketing integration settings in a
 * per-company ini file. Those settings use keys shaped "mkt-{provider}-{field}", with values
 * passed through Cifra when written and decifrar when read. OAuth login and logout, the
 * reconnect-user list and dashboard reauthorization alerts all work from those same keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;

using BIWebIA;
using BIWebIA.Hangfire_Jobs;

using Hangfire;
using Hangfire.Storage;

using Microsoft.AspNetCore.Mvc;

using Microsoft.Data.Sqlite;

using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
public partial class ConexoesController : BaseController
{
    /// <summary>
    /// Removes every cached row of one connection by dropping its SQLite table, whatever the
    /// period, and keeps the connection's schedule. Other connections' tables in the same file are
    /// left alone.
    /// </summary>
    [HttpPost]
    public IActionResult LimparSqliteJson([FromBody] JsonScheduleInput input)
    {
        try
        {
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(empresa)) return Unauthorized();
            // Nothing is touched unless the request explicitly sets the confirmation flag.
            if (!input.ConfirmarLimpeza) return Json(new { ok = false, message = "Confirme a limpeza dos dados desta conexão." });

            string jobId = JsonConnectionSyncJob.JobId(empresa, input.Nome, input.Usuario);
            using var conn = JobStorage.Current.GetConnection();
            // If another holder has this lock name, the call throws
            // DistributedLockTimeoutException after one second, and the catch below turns it into
            // the "load running" reply. The using keeps the lock held through the drop and the
            // status reset.
            using var migrationMutex = conn.AcquireDistributedLock(jobId + ":cache", TimeSpan.FromSeconds(1));
            var row = JsonConnectionSyncJob.Find(this, empresa, input.Nome, input.Usuario);
            if (row == null) return NotFound();

            string path = ErpOfflineService.DatabasePath(this, empresa, "json");
            // When the database file does not exist, nothing is dropped and the status is not
            // reset, but the method still replies ok.
            if (System.IO.File.Exists(path))
            {
                var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite };
                using var sqlite = new SqliteConnection(builder.ToString());
                sqlite.Open();
                using var cmd = sqlite.CreateCommand();
                // The table name comes from the stored row's nome and usuario, not from the
                // request values.
                string table = JsonApiConnectionReader.TableName(row["nome"].ToString(), row["usuario"].ToString());
                // Embedded double quotes are doubled so the name stays one quoted identifier; for
                // example a"b becomes "a""b".
                cmd.CommandText = "DROP TABLE IF EXISTS \"" + table.Replace("\"", "\"\"") + "\"";
                cmd.ExecuteNonQuery();
                // Resets this job's registry entry to idle, so status polling no longer reports
                // the removed load.
                ErpOfflineService.SetScheduleSyncStatus(this, empresa, jobId, "json", "idle", "", 0, 0, 0, null, false);
            }
            return Json(new { ok = true, message = "Todos os dados SQLite desta conexão foram removidos, independentemente do período. As outras conexões e o agendamento foram preservados. Use Executar Agora para carregar novamente." });
        }
        catch (DistributedLockTimeoutException)
        {
            return Json(new { ok = false, message = "Há uma carga em execução. Aguarde terminar antes de limpar." });
        }
        catch (Exception)
        {
            return Json(new { ok = false, message = "Não foi possível limpar o cache. Nenhuma outra conexão foi selecionada para limpeza." });
        }
    }

    /// <summary>
    /// Builds the status shown for one connection's scheduled load. It combines the locally
    /// registered sync status with the current Hangfire state of the job recorded in the control
    /// hash.
    /// </summary>
    [HttpGet]
    public IActionResult StatusAgendamentoJson(string nome, string usuario = "")
    {
        string empresa = ContextManager.GetValue("lempresa") ?? "";
        if (string.IsNullOrWhiteSpace(Session("login")) || string.IsNullOrWhiteSpace(empresa)) return Unauthorized();
        var row = JsonConnectionSyncJob.Find(this, empresa, nome, usuario);
        if (row == null) return NotFound();
        // Prevents cached replies, so repeated polling always sees fresh state.
        Response.Headers["Cache-Control"] = "no-store";
        string jobId = JsonConnectionSyncJob.JobId(empresa, nome, usuario);
        var registry = ErpOfflineService.GetScheduleSyncStatuses(this, empresa, "json");
        registry.TryGetValue(jobId, out ErpOfflineSyncStatus registered);
        int? added = null;
        int? updated = null;
        int? removed = null;
        // For completed runs, CurrentEndpoint holds a JSON summary. For example,
        // {"added":3,"updated":1} gives added 3, updated 1 and removed null.
        if (registered?.Status == "completed" && ((registered.CurrentEndpoint ?? "").StartsWith("{")))
        {
            // A parse failure or a missing "updated" is swallowed. Any counter read before the
            // failure keeps its value, and the rest stay null.
            try
            {
                using var doc = JsonDocument.Parse(registered.CurrentEndpoint);
                added = doc.RootElement.GetProperty("added").GetInt32();
                updated = doc.RootElement.GetProperty("updated").GetInt32();
                if (doc.RootElement.TryGetProperty("removed", out var removedElement))
                    removed = removedElement.GetInt32();
            }
            catch (Exception) { }
        }

        using var hangfireConnection = JobStorage.Current.GetConnection();
        string controlKey = JsonConnectionSyncJob.ControlKey(empresa, nome, usuario);
        // The control hash holds the Hangfire job id and any email error. A missing hash or entry
        // leaves the id null and the state empty.
        string hangfireJobId = hangfireConnection.GetAllEntriesFromHash(controlKey)?.GetValueOrDefault("jobId");
        string hangfireState = string.IsNullOrWhiteSpace(hangfireJobId) ? "" : hangfireConnection.GetJobData(hangfireJobId)?.State;
        bool active = hangfireState == "Enqueued" || hangfireState == "Scheduled" || hangfireState == "Processing" || hangfireState == "Awaiting";
        string visualLocalStatus = registered?.Status ?? "idle";
        string visualLocalMessage = registered?.CurrentEndpoint ?? "";
        // A run that is locally "running" but deleted in Hangfire shows as cancelling. None of the
        // branches below match "Deleted", so this value survives.
        if (hangfireState == "Deleted" && registered?.Status == "running")
        {
            visualLocalStatus = "cancelling";
        }
        // Only local running or queued states are reconciled. For example, local "running" with
        // Hangfire "Succeeded", or with no job at all, means the run never recorded its
        // completion, so it shows as unconfirmed.
        if (registered?.Status == "running" || registered?.Status == "queued")
        {
            if (hangfireState == "Failed")
            {
                visualLocalStatus = "failed";
                visualLocalMessage = "A execução terminou com falha. Não há confirmação de conclusão da carga. Identificação: " + hangfireJobId + ".";
            }
            else if (hangfireState == "Enqueued" || hangfireState == "Scheduled" || hangfireState == "Awaiting")
            {
                visualLocalStatus = "queued";
                visualLocalMessage = "A tarefa está aguardando execução ou retomada no Hangfire.";
            }
            else if (hangfireState == "Succeeded" || string.IsNullOrWhiteSpace(hangfireState))
            {
                visualLocalStatus = "unconfirmed";
                visualLocalMessage = "Não foi possível confirmar esta execução. Use Recuperar pendência para verificar se é seguro liberar uma nova carga. Isso não apaga os dados.";
            }
        }

        // A schedule exists only when the row's table has a json_cron column and that column holds
        // a non-blank value.
        bool hasSchedule = row.Table.Columns.Contains("json_cron") && !string.IsNullOrWhiteSpace(row["json_cron"].ToString());
        return Json(new
        {
            completed = hasSchedule && (!string.IsNullOrWhiteSpace(registered?.LastSuccessAt) || !string.IsNullOrWhiteSpace(ErpOfflineService.GetTableSyncStatus(this, empresa, JsonApiConnectionReader.TableName(nome, usuario))?.LastSync)),
            scheduled = hasSchedule,
            status = visualLocalStatus,
            jobId = hangfireJobId,
            active,
            emailError = hangfireConnection.GetAllEntriesFromHash(controlKey)?.GetValueOrDefault("emailError") ?? "",
            message = visualLocalMessage,
            processedRows = registered?.RowCount ?? 0,
            added,
            updated,
            removed,
            lastSuccessAt = registered?.FinishedAt ?? "",
            technicalMessage = visualLocalStatus == "failed"
                ? (string.IsNullOrWhiteSpace(registered?.LastError) ? visualLocalMessage : registered.LastError.Replace("Consulte os detalhes no Hangfire.", "O motivo detalhado não foi registrado nesta execução antiga."))
                : ""
        });
    }

    /// <summary>
    /// Sets the view flags for each provider. The OAuth providers need a token and no reauth flag.
    /// omie needs both a client id and a client secret. olist and cobli need a stored token.
    /// </summary>
    void PreencherStatusMarketing(string configPath)
    {
        ViewBag.blingAutenticado = MarketingAutenticado(configPath, "bling", "refreshtoken");
        ViewBag.contaAzulAutenticado = MarketingAutenticado(configPath, "contaazul", "refreshtoken");
        ViewBag.nuvemshopAutenticado = MarketingAutenticado(configPath, "nuvemshop", "accesstoken");
        ViewBag.omieConfigurado = TemMarketingCredenciais(configPath, "omie");
        ViewBag.olistConfigurado = TemMarketingToken(configPath, "olist", "token");
        ViewBag.cobliConfigurado = TemMarketingToken(configPath, "cobli", "token");
    }

    /// <summary>
    /// The reauth flag counts only when it reads "true" in any letter case. An empty or any other
    /// value means no reauthorization is required.
    /// </summary>
    bool MarketingAutenticado(string configPath, string provider, string tokenType)
    {
        return TemMarketingToken(configPath, provider, tokenType) && !string.Equals(
            decifrar(cread(configPath, "mkt-" + provider + "-reauthrequired", "", 0)), "true", StringComparison.OrdinalIgnoreCase);
    }

    bool TemMarketingToken(string configPath, string provider, string tipo)
    {
        return !string.IsNullOrWhiteSpace(decifrar(cread(configPath, "mkt-" + provider + "-" + tipo, "", 0)));
    }

    bool TemMarketingCredenciais(string configPath, string provider)
    {
        return !string.IsNullOrWhiteSpace(decifrar(cread(configPath, "mkt-" + provider + "-clientid", "", 0))) &&
            !string.IsNullOrWhiteSpace(decifrar(cread(configPath, "mkt-" + provider + "-clientsecret", "", 0)));
    }

    /// <summary>
    /// A null argument falls back to the context company. An empty string argument is used as is,
    /// which gives a path like ".../TXTs/config_.ini".
    /// </summary>
    string MarketingConfigPath(string empresa = null)
    {
        string configEmpresa = empresa ?? ContextManager.GetValue("lempresa") ?? string.Empty;
        return mpath(configEmpresa) + "/TXTs/config_" + configEmpresa + ".ini";
    }

    /// <summary>
    /// Admin-only. It returns every stored value for the provider, including the client secret.
    /// </summary>
    [HttpPost]
    public ActionResult ObterConfigMarketingIntegracao([FromBody] MarketingIntegrationConfig cfg)
    {
        if (!IsIntegrationAdministrator()) return Forbid();
        string provider = NormalizarMarketingProvider(cfg.provider);
        if (string.IsNullOrEmpty(provider)) return Json(new { success = false, message = "Integração inválida." });

        string configPath = MarketingConfigPath();
        return Json(new
        {
            success = true,
            provider = provider,
            clientId = decifrar(cread(configPath, "mkt-" + provider + "-clientid", "", 0)),
            clientSecret = decifrar(cread(configPath, "mkt-" + provider + "-clientsecret", "", 0)),
            redirectUri = decifrar(cread(configPath, "mkt-" + provider + "-redirecturi", "", 0)),
            token = decifrar(cread(configPath, "mkt-" + provider + "-token", "", 0)),
            accountId = decifrar(cread(configPath, "mkt-" + provider + "-accountid", "", 0)),
            allowUserReconnect = ReadReconnectUsers(configPath, "mkt-" + provider + "-reconnectusers").Count > 0,
            reconnectUsers = ReadReconnectUsers(configPath, "mkt-" + provider + "-reconnectusers")
        });
    }

    /// <summary>
    /// Admin-only save. It writes every field on each call, so a null field in the request
    /// overwrites the stored value with the Cifra form of an empty string. accountid is not written
    /// here.
    /// </summary>
    [HttpPost]
    public ActionResult SalvarConfigMarketingIntegracao([FromBody] MarketingIntegrationConfig cfg)
    {
        if (!IsIntegrationAdministrator()) return Forbid();
        try
        {
            string provider = NormalizarMarketingProvider(cfg.provider);
            if (string.IsNullOrEmpty(provider)) return Json(new { success = false, message = "Integração inválida." });

            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string caminho = mpath(empresa) + "/TXTs/";
            string configPath = caminho + "config_" + empresa + ".ini";
            // Creates the TXTs folder first, so the writes below have a folder to land in for a
            // new company.
            if (!Directory.Exists(caminho)) Directory.CreateDirectory(caminho);
            List<string> reconnectUsers = NormalizeReconnectUsers(cfg.reconnectUsers);

            cwrite(configPath, "mkt-" + provider + "-clientid", Cifra(cfg.clientId ?? string.Empty), caminho);
            cwrite(configPath, "mkt-" + provider + "-clientsecret", Cifra(cfg.clientSecret ?? string.Empty), caminho);
            cwrite(configPath, "mkt-" + provider + "-redirecturi", Cifra(cfg.redirectUri ?? string.Empty), caminho);
            cwrite(configPath, "mkt-" + provider + "-token", Cifra(cfg.token ?? string.Empty), caminho);
            // The flag is stored as "true" only when at least one user remains after
            // NormalizeReconnectUsers.
            cwrite(configPath, "mkt-" + provider + "-allowuserreconnect", Cifra(reconnectUsers.Count > 0 ? "true" : "false"), caminho);
            cwrite(configPath, "mkt-" + provider + "-reconnectusers", Cifra(SerializeReconnectUsers(reconnectUsers)), caminho);
            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            // The exception message is logged and also returned to the caller.
            grava_log("Erro integração de marketing", ex.Message);
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Starts an OAuth login. The provider is normalized by the OAuth service, so an empty result
    /// means the provider has no OAuth flow, even if it is a valid marketing provider.
    /// </summary>
    [HttpPost]
    public ActionResult btnLoginMarketingIntegracao([FromBody] MarketingIntegrationConfig cfg)
    {
        try
        {
            string provider = MarketingIntegrationOAuthService.NormalizeProvider(cfg.provider);
            if (string.IsNullOrEmpty(provider)) return Json(new { success = false, message = "Esta integração não usa login OAuth." });

            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string login = ContextManager.GetValue("login") ?? string.Empty;
            string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            string ctx = ContextManager.Getctx() ?? string.Empty;
            string configPath = MarketingConfigPath(empresa);
            string clientId = decifrar(cread(configPath, "mkt-" + provider + "-clientid", "", 0));
            string clientSecret = decifrar(cread(configPath, "mkt-" + provider + "-clientsecret", "", 0));
            string redirectUri = decifrar(cread(configPath, "mkt-" + provider + "-redirecturi", "", 0));

            // Format "N" gives 32 hex digits without hyphens.
            string state = Guid.NewGuid().ToString("N");
            // The state packs provider, random value, company, login, module and ctx separated by
            // "|". It is stored per provider in the context, as the pending state in the context,
            // and through Cifra in the ini file.
            string stateValue = string.Join("|", provider, state, empresa, login, modulo, ctx);
            ContextManager.SetValue("mkt_oauth_state_" + provider, stateValue);
            ContextManager.SetValue("mkt_oauth_pending", stateValue);
            string caminho = mpath(empresa) + "/TXTs/";
            if (!Directory.Exists(caminho)) Directory.CreateDirectory(caminho);
            cwrite(configPath, "mkt-" + provider + "-oauthstate", Cifra(stateValue), caminho);
            var oauth = new MarketingIntegrationOAuthService(provider, clientId, clientSecret, redirectUri);
            // The client id, secret and redirect URI are used as read, even when they are empty.
            return Json(new { success = true, url = oauth.BuildAuthorizationUrl(stateValue) });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// Clears the token fields and the stored OAuth state by writing plain empty strings, not
    /// passed through Cifra. Client credentials, the reauth flag and the pending context value stay
    /// as they were.
    /// </summary>
    [HttpPost]
    public ActionResult btnLogoutMarketingIntegracao([FromBody] MarketingIntegrationConfig cfg)
    {
        string provider = MarketingIntegrationOAuthService.NormalizeProvider(cfg.provider);
        if (string.IsNullOrEmpty(provider)) return Json(new { success = false, message = "Integração inválida." });

        string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        string caminho = mpath(empresa) + "/TXTs/";
        string configPath = caminho + "config_" + empresa + ".ini";
        foreach (string key in new[] { "accesstoken", "refreshtoken", "expiresat", "accountid" })
            cwrite(configPath, "mkt-" + provider + "-" + key, string.Empty, caminho);

        cwrite(configPath, "mkt-" + provider + "-oauthstate", string.Empty, caminho);
        ContextManager.SetValue("mkt_oauth_state_" + provider, null);
        return Json(new { success = true });
    }

    /// <summary>
    /// Lists administrator users as reconnect candidates. A null table yields an empty list, and
    /// rows with a blank Nome are skipped.
    /// </summary>
    [HttpGet]
    public ActionResult ObterUsuariosReconexao()
    {
        if (!IsIntegrationAdministrator()) return Forbid();
        string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        var users = new List<(string Login, string Label)>();
        DataTable clientes = ObtenhaClientesDatatableUsuariosAdministradores(empresa);
        if (clientes != null)
        {
            foreach (DataRow row in clientes.Rows)
            {
                string login = Convert.ToString(row["Nome"])?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(login)) continue;
                string name = Convert.ToString(row["Amigavel"])?.Trim() ?? string.Empty;
                // For example, Nome "ana" with Amigavel "Ana" gives the label "ana", while
                // Amigavel "Ana Silva" gives "Ana Silva (ana)".
                string label = string.IsNullOrWhiteSpace(name) || string.Equals(name, login, StringComparison.OrdinalIgnoreCase)
                    ? login
                    : name + " (" + login + ")";
                users.Add((login, label));
            }
        }
        // Sorted by label, ignoring case, and returned as login/label pairs.
        return Json(new { success = true, users = users.OrderBy(user => user.Label, StringComparer.OrdinalIgnoreCase).Select(user => new { login = user.Login, label = user.Label }).ToArray() });
    }

    /// <summary>
    /// Builds reauthorization alerts for the current dashboard. An alert is added only when the
    /// user may reconnect the provider, the dashboard uses it, and reauthorization is required.
    /// </summary>
    [HttpGet]
    public ActionResult StatusReconexaoDashboard(string dashboardId = "")
    {
        string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        string configPath = MarketingConfigPath(empresa);
        var alerts = new List<object>();

        // Google's reauth state comes from GoogleTokenService, not from an ini key.
        if (CanCurrentUserReconnect(configPath, "google") && DashboardUsesIntegration(dashboardId, empresa, "google") && GoogleTokenService.RequiresReauth(empresa))
            alerts.Add(new { provider = "google", providerName = "Google Drive", message = "A autorização do Google Drive expirou ou foi revogada." });

        foreach (var item in new[] { new { Code = "bling", Name = "Bling" }, new { Code = "contaazul", Name = "Conta Azul" }, new { Code = "nuvemshop", Name = "Nuvemshop" } })
        {
            // For Bling, Conta Azul and Nuvemshop, the requirement is read from the ini
            // "reauthrequired" flag, compared case-insensitively to "true".
            bool required = string.Equals(decifrar(cread(configPath, "mkt-" + item.Code + "-reauthrequired", "", 0)), "true", StringComparison.OrdinalIgnoreCase);
            if (CanCurrentUserReconnect(configPath, item.Code) && required && DashboardUsesIntegration(dashboardId, empresa, item.Code))
                alerts.Add(new { provider = item.Code, providerName = item.Name, message = "A autorização de " + item.Name + " expirou ou foi revogada." });
        }
        return Json(new { success = true, alerts });
    }
}
}
