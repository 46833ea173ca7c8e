/*
 * Data shapes for the offline ERP sync: an endpoint catalogue entry, per-table status, run
 * progress for a provider, and a saved schedule. None of these types holds any logic.
 */
namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Catálogo oficial dos endpoints sincronizados pelo ERP offline.
/// </summary>
public sealed record ErpEndpointDefinition(
    string Provider,
    string Key,
    string Label,
    string Resource,
    string Selector,
    string[] PreferredKeys,
    string[] RelatedColumns,
    string PaginationKind = "");

/// <summary>
/// Snapshot of one offline table: when it last synced, how many rows it holds and its last error.
/// </summary>
public sealed record ErpOfflineTableStatus(string TableName, string LastSync, int RowCount, string LastError);

/// <summary>
/// Progress of a sync run; Status starts as "idle" and the timestamps are kept as strings.
/// </summary>
public sealed class ErpOfflineSyncStatus
{
    public string Provider { get; set; } = "";
    public string ScheduleId { get; set; } = "";
    public string Status { get; set; } = "idle";
    public string QueuedAt { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string FinishedAt { get; set; } = "";
    public string LastSuccessAt { get; set; } = "";
    public int TotalEndpoints { get; set; }
    /// <summary>
    /// Counts the endpoints finished so far out of TotalEndpoints.
    /// </summary>
    public int CompletedEndpoints { get; set; }
    public string CurrentEndpoint { get; set; } = "";
    public string LastError { get; set; } = "";
    public int RowCount { get; set; }
}

public sealed class ErpOfflineSchedule
{
    /// <summary>
    /// Each new schedule gets a fresh 32-character hex id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Provider { get; set; } = "";
    public string EndpointKey { get; set; } = "";
    public string TableName { get; set; } = "";
    public string ParametersJson { get; set; } = "{}";
    public string Cron { get; set; } = "";
    /// <summary>
    /// Arrays start empty rather than null, so callers can enumerate them without checks.
    /// </summary>
    public string[] KeyColumns { get; set; } = Array.Empty<string>();
    public string ReplaceRowsByColumn { get; set; } = "";
    public string[] EndpointKeys { get; set; } = Array.Empty<string>();
    public bool Active { get; set; } = true;
}
