/*
 * Handles a company's offline ERP synchronization: it lists a provider's endpoint catalog, saves
 * recurring sync schedules as Hangfire recurring jobs (one per endpoint), runs them on demand,
 * reports their status, deletes them, and lists the local tables they fill. Every action takes the
 * current company from the ContextManager value "lempresa". Most actions first call ErpConfigurado
 * to check that the normalized provider has stored credentials. Schedules are always loaded and
 * saved as a whole list through ErpOfflineService, and JobId links each schedule to its recurring
 * job, so saving, triggering and deleting must all see the same company value. Failures mostly
 * come back as JSON with status false, not as HTTP errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelleNo.Architecture.Web.Services;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        /// <summary>
        /// Returns the required financial parameters for one ContaAzul endpoint. Any other
        /// provider, an unknown key, a null parameter set or any exception gives status false.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ParametrosObrigatoriosErp(string provider, string key)
        {
            // Providers are compared only after normalization, and contaazul is the only one with
            // a required-parameter lookup here.
            if (ErpOfflineService.NormalizeProvider(provider) != "contaazul")
                return Json(new { status = false });

            try
            {
                // The endpoint is matched by its Key, but the parameters are then looked up by
                // that endpoint's Resource.
                var endpoints = await ErpOfflineService.GetEndpointsAsync("contaazul");
                var endpoint = endpoints.FirstOrDefault(x => x.Key == key);
                if (endpoint == null)
                    return Json(new { status = false });

                var parameters = await ContaAzulEndpointCatalog.RequiredFinancialParametersAsync(endpoint.Resource);
                if (parameters == null)
                    return Json(new { status = false });

                // The JSON text is built with JObject and returned as raw content, so Newtonsoft
                // writes the parameters value instead of the MVC serializer.
                return Content(new JObject { ["status"] = true, ["parameters"] = parameters }.ToString(), "application/json");
            }
            catch
            {
                return Json(new { status = false });
            }
        }

        /// <summary>
        /// Lists the online catalog only for contaazul and cobli. Any other provider falls through
        /// to ListarEndpointsErp, which returns a larger payload with schedules and tables.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ListarEndpointsConsulta(string provider)
        {
            var normalized = ErpOfflineService.NormalizeProvider(provider);
            if (normalized != "contaazul" && normalized != "cobli")
                return await ListarEndpointsErp(provider);

            // A missing company value becomes an empty string, not null, before the configuration
            // check.
            var company = ContextManager.GetValue("lempresa") ?? "";
            if (!ErpConfigurado(normalized, company))
                return Json(new { status = false, msg = "Autentique a integração antes de consultar os endpoints." });

            try
            {
                // For both catalogs the Resource value is sent to the client as "key", unlike
                // ListarEndpointsErp, which sends Key and Resource separately.
                IReadOnlyList<ErpEndpointDefinition> endpoints = normalized == "cobli"
                    ? await CobliEndpointCatalog.ReadAsync()
                    : await ContaAzulEndpointCatalog.ReadAsync();

                return Json(new
                {
                    status = true,
                    provider = normalized,
                    endpoints = endpoints.Select(x => new { key = x.Resource, label = x.Label }),
                    documentation = normalized == "cobli" ? "https://docs.cobli.co/" : "https://developers.contaazul.com/"
                });
            }
            catch
            {
                // Catalog errors are swallowed and replaced by a message suggesting the endpoint
                // be typed in by hand.
                return Json(new { status = false, msg = "Não foi possível consultar o catálogo online. Tente novamente ou informe o endpoint manualmente." });
            }
        }

        /// <summary>
        /// Builds the main screen data: this provider's schedules merged with their live sync
        /// status, the endpoint catalog, and the local tables.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult> ListarEndpointsErp(string provider)
        {
            var normalized = ErpOfflineService.NormalizeProvider(provider);
            if (string.IsNullOrWhiteSpace(normalized))
                return Json(new { status = false, msg = "ERP inválido." });
            var company = ContextManager.GetValue("lempresa") ?? "";
            if (!ErpConfigurado(normalized, company))
                return Json(new { status = false, msg = "Configure e autentique esta integração antes de acessar as sincronizações disponíveis." });
            // Sync statuses are keyed by schedule Id.
            var syncStatuses = ErpOfflineService.GetScheduleSyncStatuses(this, company, normalized);
            var schedules = ErpOfflineService.LoadSchedules(this, company)
                .Where(x => x.Provider == normalized)
                .Select(x =>
                {
                    // When a schedule has no status entry, TryGetValue leaves sync null, and every
                    // ?? below then reports "idle", zeros or empty strings.
                    syncStatuses.TryGetValue(x.Id, out var sync);
                    return new
                    {
                        x.Id, x.Provider, x.EndpointKey, x.EndpointKeys, x.TableName, x.ParametersJson,
                        x.Cron, x.KeyColumns, x.Active, status = sync?.Status ?? "idle", queuedAt = sync?.QueuedAt ?? "",
                        startedAt = sync?.StartedAt ?? "", finishedAt = sync?.FinishedAt ?? "", lastSuccessAt = sync?.LastSuccessAt ?? "",
                        currentEndpoint = sync?.CurrentEndpoint ?? "", totalEndpoints = sync?.TotalEndpoints ?? 0,
                        completedEndpoints = sync?.CompletedEndpoints ?? 0, rowCount = sync?.RowCount ?? 0, lastError = sync?.LastError ?? ""
                    };
                }).ToList();
            // A failed catalog load does not fail the response. Schedules and tables are still
            // returned, with an empty endpoint list and this warning.
            var catalogWarning = "";
            IReadOnlyList<ErpEndpointDefinition> endpoints;
            try
            {
                endpoints = await ErpOfflineService.GetEndpointsAsync(normalized);
            }
            catch (Exception ex)
            {
                // The full exception is written to standard error, while the client only gets the
                // generic warning.
                Console.Error.WriteLine($"Catálogo ERP {normalized}: {ex}");
                endpoints = Array.Empty<ErpEndpointDefinition>();
                catalogWarning = "Não foi possível carregar os endpoints agora. Os agendamentos existentes continuam disponíveis. Feche e abra novamente para tentar carregar o catálogo.";
            }
            return Json(new
            {
                status = true,
                provider = normalized,
                endpoints = endpoints.Select(x => new { x.Key, x.Label, x.Resource, x.Selector, x.PreferredKeys, x.PaginationKind }),
                schedules,
                warning = catalogWarning,
                tables = ErpOfflineService.ListTables(this, company, normalized)
            });
        }

        /// <summary>
        /// Lists offline tables, limited to names that can be built from the schedules' endpoint
        /// keys. For example, a bling schedule with keys ["a","A"] dedupes case-insensitively to
        /// "a" and allows SafeName("erp_bling_a").
        /// </summary>
        [HttpGet]
        public ActionResult ListarTabelasErpOffline(string provider = "")
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                var normalized = ErpOfflineService.NormalizeProvider(provider);
                var schedules = ErpOfflineService.LoadSchedules(this, company);
                // A blank normalized provider keeps the schedules of every provider.
                if (!string.IsNullOrWhiteSpace(normalized)) schedules = schedules.Where(x => x.Provider == normalized).ToList();
                var allowed = schedules.SelectMany(x => (x.EndpointKeys ?? Array.Empty<string>()).Append(x.EndpointKey ?? "").Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase).Select(key => ErpOfflineService.SafeName("erp_" + x.Provider + "_" + key))).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // If no schedule produces a table name, allowed is empty and every listed table
                // passes, rather than none.
                var tables = ErpOfflineService.ListTables(this, company, normalized)
                    .Where(x => allowed.Count == 0 || allowed.Contains(x));
                return Json(new { status = true, tables });
            }
            catch (Exception ex)
            {
                // The exception message is passed straight to the client.
                return Json(new { status = false, msg = "Erro ao listar tabelas offline: " + ex.Message });
            }
        }

        /// <summary>
        /// Splits a request for several endpoints into one stored schedule per endpoint, each with
        /// its own table name and recurring job.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult> SalvarAgendamentoErpOffline([FromBody] ErpOfflineSchedule request)
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                request.Provider = ErpOfflineService.NormalizeProvider(request.Provider);
                if (!ErpConfigurado(request.Provider, company))
                    return Json(new { status = false, msg = "Configure e autentique esta integração antes de salvar o agendamento." });
                // EndpointKey is merged into EndpointKeys, blank entries are dropped and
                // duplicates removed case-insensitively. For example, ["x","X"] plus EndpointKey
                // "y" becomes ["x","y"].
                request.EndpointKeys = (request.EndpointKeys ?? Array.Empty<string>()).Append(request.EndpointKey ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var endpoints = await ErpOfflineService.GetEndpointsAsync(request.Provider);
                var validKeys = endpoints.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Every key must exist in the provider catalog, compared case-insensitively. If
                // the catalog fails to load, the exception reaches the outer catch.
                if (request.EndpointKeys.Length == 0 || request.EndpointKeys.Any(x => !validKeys.Contains(x)))
                    return Json(new { status = false, msg = "Selecione ao menos um endpoint válido." });
                request.EndpointKey = request.EndpointKeys[0];
                // The loop below replaces this with a table name for each endpoint.
                request.TableName = request.EndpointKeys.Length == 1 ? ErpOfflineService.SafeName("erp_" + request.Provider + "_" + request.EndpointKey) : "";
                request.KeyColumns = (request.KeyColumns ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(ErpOfflineService.SafeName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // A new Id is made only when none is sent, so re-saving with an existing Id
                // replaces that stored schedule and its job.
                if (string.IsNullOrWhiteSpace(request.Id)) request.Id = Guid.NewGuid().ToString("N");
                // ValidCron only counts the fields and does not check what each field contains.
                if (string.IsNullOrWhiteSpace(request.Cron) || !ValidCron(request.Cron))
                    return Json(new { status = false, msg = "Agendamento inválido. Selecione dias e horário." });
                // The JSON is parsed only to validate it and the result is discarded. Invalid JSON
                // throws, and the outer catch returns the parser's message.
                JObject.Parse(string.IsNullOrWhiteSpace(request.ParametersJson) ? "{}" : request.ParametersJson);
                var all = ErpOfflineService.LoadSchedules(this, company);
                var saved = new List<ErpOfflineSchedule>();
                foreach (var key in request.EndpointKeys)
                {
                    // The serialize-then-deserialize round trip gives each endpoint its own copy,
                    // so changing Id or keys does not touch the request or earlier items.
                    var item = JsonConvert.DeserializeObject<ErpOfflineSchedule>(JsonConvert.SerializeObject(request));
                    // The first item keeps the request Id and later ones get fresh GUIDs. For
                    // example, Id "abc" with keys [a,b] gives item a Id "abc" and item b a new Id.
                    item.Id = saved.Count == 0 ? request.Id : Guid.NewGuid().ToString("N");
                    item.EndpointKey = key; item.EndpointKeys = new[] { key };
                    item.TableName = ErpOfflineService.SafeName("erp_" + request.Provider + "_" + key);
                    // Upsert by Id: an existing entry is replaced in place, otherwise the item is
                    // appended.
                    var existing = all.FindIndex(x => x.Id == item.Id);
                    if (existing >= 0) all[existing] = item; else all.Add(item);
                    saved.Add(item);
                }
                // The schedule list is saved before any job is registered.
                ErpOfflineService.SaveSchedules(this, company, all);
                foreach (var item in saved)
                {
                    // The job runs in the server's local time zone, and Hangfire stores company
                    // and item.Id as the job's arguments.
                    RecurringJob.AddOrUpdate(JobId(company, item.Id), () => BIWebIA.Hangfire_Jobs.ErpOfflineSyncJob.Execute(company, item.Id), item.Cron, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                }
                // id is filled only when exactly one schedule was saved, while ids always lists
                // every saved Id.
                return Json(new { status = true, id = saved.Count == 1 ? request.Id : "", ids = saved.Select(x => x.Id), msg = $"{saved.Count} agendamento(s) salvo(s), um por endpoint. As tabelas serão criadas na execução." });
            }
            catch (Exception e) { return Json(new { status = false, msg = e.Message }); }
        }

        /// <summary>
        /// Runs a stored schedule's recurring job now. Only request.Id is read from the request;
        /// everything else comes from the stored schedule.
        /// </summary>
        [HttpPost]
        public ActionResult ExecutarAgoraErpOffline([FromBody] ErpOfflineSchedule request)
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                if (string.IsNullOrWhiteSpace(request.Id))
                    return Json(new { status = false, msg = "Salve o agendamento antes de executar." });
                var item = ErpOfflineService.LoadSchedules(this, company).FirstOrDefault(x => x.Id == request.Id);
                if (item == null) return Json(new { status = false, msg = "Agendamento não encontrado." });
                if (!ErpConfigurado(item.Provider, company))
                    return Json(new { status = false, msg = "Configure e autentique esta integração antes de executar o agendamento." });
                var current = ErpOfflineService.GetScheduleSyncStatuses(this, company, item.Provider).GetValueOrDefault(item.Id);
                // A schedule already marked queued or running is refused, so repeated clicks do
                // not stack extra runs.
                if (current?.Status is "queued" or "running")
                    return Json(new { status = false, msg = "Este agendamento já está na fila ou em execução." });
                // Counts the keys the same way as when saving, to report totalEndpoints.
                var keys = (item.EndpointKeys ?? Array.Empty<string>()).Append(item.EndpointKey ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // The status is set to queued before triggering, so polling sees it at once. If
                // TriggerJob throws, the status is changed to failed and the exception is rethrown
                // to the outer catch.
                ErpOfflineService.SetScheduleSyncStatus(this, company, item.Id, item.Provider, "queued", totalEndpoints: keys.Length);
                try { RecurringJob.TriggerJob(JobId(company, item.Id)); }
                catch (Exception ex) { ErpOfflineService.SetScheduleSyncStatus(this, company, item.Id, item.Provider, "failed", totalEndpoints: keys.Length, error: ex.Message); throw; }
                return Json(new { status = true, scheduleId = item.Id, msg = "Agendamento enviado para a fila do Hangfire." });
            }
            catch (Exception e) { return Json(new { status = false, msg = e.Message }); }
        }

        /// <summary>
        /// Polling action that returns every sync status record for the normalized provider.
        /// </summary>
        [HttpGet]
        public ActionResult StatusAgendamentosErpOffline(string provider)
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                var normalized = ErpOfflineService.NormalizeProvider(provider);
                var schedules = ErpOfflineService.GetScheduleSyncStatuses(this, company, normalized)
                    .Values
                    .Select(x => new
                    {
                        x.ScheduleId, x.Provider, x.Status, x.QueuedAt, x.StartedAt, x.FinishedAt, x.LastSuccessAt,
                        x.CurrentEndpoint, x.TotalEndpoints, x.CompletedEndpoints, x.RowCount, x.LastError
                    });
                return Json(new { status = true, scheduleSyncs = schedules });
            }
            catch (Exception e) { return Json(new { status = false, msg = e.Message }); }
        }

        /// <summary>
        /// Removes the schedule by Id from the stored list and removes its recurring job. No table
        /// is touched here. An unknown Id changes nothing but still saves the list and returns
        /// true.
        /// </summary>
        [HttpPost]
        public ActionResult ExcluirAgendamentoErpOffline([FromBody] ErpOfflineSchedule request)
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                var all = ErpOfflineService.LoadSchedules(this, company);
                all.RemoveAll(x => x.Id == request.Id);
                ErpOfflineService.SaveSchedules(this, company, all);
                RecurringJob.RemoveIfExists(JobId(company, request.Id));
                return Json(new { status = true });
            }
            catch (Exception e) { return Json(new { status = false, msg = e.Message }); }
        }

        /// <summary>
        /// Returns relationship suggestions from ErpOfflineService for the normalized provider,
        /// which may be blank.
        /// </summary>
        [HttpGet]
        public ActionResult SugerirRelacionamentosErpOffline(string provider = "")
        {
            try
            {
                var company = ContextManager.GetValue("lempresa") ?? "";
                var normalized = ErpOfflineService.NormalizeProvider(provider);
                var suggestions = ErpOfflineService.SuggestRelationships(this, company, normalized);
                return Json(new { status = true, suggestions });
            }
            catch (Exception ex)
            {
                return Json(new { status = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// For example, company "X" with id "abc" gives "erp-offline-" + lowercase SafeName("X") +
        /// "-abc". Save, trigger and delete all depend on building this the same way.
        /// </summary>
        private static string JobId(string company, string id) => "erp-offline-" + ErpOfflineService.SafeName(company).ToLowerInvariant() + "-" + id;

        /// <summary>
        /// Checks the company's marketing config for the credential each provider needs: a refresh
        /// token for bling and contaazul, an access token for nuvemshop, a token for olist and
        /// cobli, credentials for omie, and a separate check for beltaro. Unknown providers return
        /// false.
        /// </summary>
        private bool ErpConfigurado(string provider, string company)
        {
            var path = MarketingConfigPath(company);
            return ErpOfflineService.NormalizeProvider(provider) switch
            {
                "beltaro" => BeltaroConfigurado(path),
                "bling" => TemMarketingToken(path, "bling", "refreshtoken"),
                "contaazul" => TemMarketingToken(path, "contaazul", "refreshtoken"),
                "nuvemshop" => TemMarketingToken(path, "nuvemshop", "accesstoken"),
                "omie" => TemMarketingCredenciais(path, "omie"),
                "olist" => TemMarketingToken(path, "olist", "token"),
                "cobli" => TemMarketingToken(path, "cobli", "token"),
                _ => false
            };
        }

        /// <summary>
        /// Accepts exactly five whitespace-separated fields. For example, "0 3 * * 1-5" passes,
        /// while a six-field expression with seconds fails.
        /// </summary>
        private static bool ValidCron(string cron)
        {
            return !string.IsNullOrWhiteSpace(cron) && Regex.Split(cron.Trim(), "\\s+").Length == 5;
        }
    }
}
