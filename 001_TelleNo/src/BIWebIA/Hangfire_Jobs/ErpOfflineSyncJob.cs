/*
 * Runs one saved ERP offline schedule for a company as a Hangfire job. It first puts a fresh HTTP
 * context with its own "ctx" id and the company value in place, so the service calls work outside
 * a web request. It then loads the active schedule and merges its endpoint keys. For each endpoint
 * it queries the provider online and upserts the rows into a per-endpoint table. Progress goes
 * through SetScheduleSyncStatus before, during and after the loop, so the stored status reads
 * running, completed or failed with counts. Authorization failures are recorded and then swallowed
 * so Hangfire does not retry them; all other failures are rethrown.
 */
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BIWebIA.Hangfire_Jobs;

public static class ErpOfflineSyncJob
{
    /// <summary>
    /// Hangfire's distributed lock lets only one run of this method proceed at a time, and a second
    /// run waits up to 3600 seconds for the lock.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 60 * 60)]
    public static Task Execute(string company, string scheduleId)
    {
        var controller = new BaseController();
        var accessor = ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = new DefaultHttpContext();
        accessor.HttpContext.Items["ctx"] = Guid.NewGuid().ToString("N");
        // These are set before LoadSchedules so that every service call below sees this job's
        // context and company.
        ContextManager.SetValue("lempresa", company);

        // A missing or inactive schedule throws here, before the try block, so no "failed" status
        // is written for it.
        var schedule = ErpOfflineService.LoadSchedules(controller, company)
            .FirstOrDefault(item => item.Id == scheduleId && item.Active)
            ?? throw new InvalidOperationException("Agendamento ERP offline não encontrado ou inativo.");

        // Merges the EndpointKeys array with the single EndpointKey, drops blank keys and removes
        // case-insensitive duplicates, keeping the first one; for example ["Orders","orders"] plus
        // "Items" gives ["Orders","Items"].
        var endpointKeys = (schedule.EndpointKeys ?? Array.Empty<string>())
            .Append(schedule.EndpointKey ?? "")
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var synchronizedEndpoints = 0;
        var totalRows = 0;
        // Holds the endpoint being processed, so the catch block can report which endpoint failed.
        var currentEndpointKey = "";
        ErpOfflineService.SetScheduleSyncStatus(controller, company, schedule.Id, schedule.Provider, "running", "", endpointKeys.Length, 0, 0);
        try
        {
            foreach (var endpointKey in endpointKeys)
            {
                currentEndpointKey = endpointKey;
                // Written before the query, so the status names the endpoint that is in progress.
                ErpOfflineService.SetScheduleSyncStatus(controller, company, schedule.Id, schedule.Provider, "running", currentEndpointKey, endpointKeys.Length, synchronizedEndpoints, totalRows);
                // The catalog match uses ==, so it is case-sensitive, unlike the de-duplication
                // above; a key must match the catalog's Key exactly or the run fails here.
                var endpoint = ErpOfflineService.GetEndpointsAsync(schedule.Provider).GetAwaiter().GetResult()
                    .FirstOrDefault(item => item.Key == endpointKey)
                    ?? throw new InvalidOperationException($"Endpoint ERP '{endpointKey}' não encontrado no catálogo.");
                // Each endpoint gets its own derived schedule: the Id gets the key as a suffix,
                // the table name "erp_{provider}_{key}" goes through SafeName, and the key columns
                // come from the catalog's PreferredKeys.
                var itemSchedule = new ErpOfflineSchedule
                {
                    Id = $"{schedule.Id}-{endpointKey}",
                    Provider = schedule.Provider,
                    EndpointKey = endpointKey,
                    TableName = ErpOfflineService.SafeName($"erp_{schedule.Provider}_{endpointKey}"),
                    ParametersJson = schedule.ParametersJson,
                    KeyColumns = endpoint.PreferredKeys
                };
                var data = ErpOfflineService.QueryOnline(controller, company, itemSchedule);
                // The total counts whatever Upsert returns for each endpoint.
                totalRows += ErpOfflineService.Upsert(controller, company, itemSchedule, data);
                synchronizedEndpoints++;
                ErpOfflineService.SetScheduleSyncStatus(controller, company, schedule.Id, schedule.Provider, "running", currentEndpointKey, endpointKeys.Length, synchronizedEndpoints, totalRows);
            }
            ErpOfflineService.SetScheduleSyncStatus(controller, company, schedule.Id, schedule.Provider, "completed", "", endpointKeys.Length, synchronizedEndpoints, totalRows);
        }
        catch (Exception exception)
        {
            // The failed status keeps the counts reached so far, the failing endpoint key and the
            // exception message.
            ErpOfflineService.SetScheduleSyncStatus(controller, company, schedule.Id, schedule.Provider, "failed", currentEndpointKey, endpointKeys.Length, synchronizedEndpoints, totalRows, exception.Message);
            // Returning normally makes Hangfire treat the run as succeeded, so it does not retry a
            // failure that needs new credentials.
            if (IsNonRetryableAuthorizationFailure(exception))
            {
                return Task.CompletedTask;
            }
            throw;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Joins the messages of the exception and of all its inner exceptions with " | ". A
    /// case-insensitive match on any one of the OAuth, HTTP 401/403 or login-expiry markers counts
    /// as non-retryable.
    /// </summary>
    private static bool IsNonRetryableAuthorizationFailure(Exception exception)
    {
        var message = string.Join(" | ", Enumerate(exception).Select(exception => exception.Message));
        return message.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid refresh token", StringComparison.OrdinalIgnoreCase)
            || message.Contains("insufficient_scope", StringComparison.OrdinalIgnoreCase)
            || message.Contains("higher privileges", StringComparison.OrdinalIgnoreCase)
            || message.Contains("HTTP 401", StringComparison.OrdinalIgnoreCase)
            || message.Contains("HTTP 403", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Faça o login", StringComparison.OrdinalIgnoreCase)
            || message.Contains("expirou ou foi revogada", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks the InnerException chain lazily, outermost exception first.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> Enumerate(Exception? exception)
    {
        while (exception is not null)
        {
            yield return exception;
            exception = exception.InnerException;
        }
    }
}
